/*
 * Places a footprint taken from the named object pool at the position and rotation of a given
 * transform.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital {
    public class ActorFootprintsController : MonoBehaviour {

        [SerializeField]
        string footprintPool;

        [SerializeField]
        Transform[] spawnPos;

        ActorMovable actor;

        float distanceTravelled;
        static Dictionary<string, float> _stepLengths;

        void Awake() {
        }

        void Update() {
        }

        void SpawnFootprint(Transform position) {
            // Choose footprint prefab to spawn
            var footprint = ObjectPool.GetFromPool(footprintPool);
            // Copies the world position and rotation onto the pooled object's parent transform.
            footprint.Parent.transform.position = position.position;
            footprint.Parent.transform.rotation = position.rotation;
        }


    }
}
