/*
 * Keeps a static registry of every enabled rain occluder and raises a shared dirty flag whenever
 * that set changes, so a consumer can rebuild from the occluders and clear isDirty. In the editor
 * each occluder draws its volume as a box.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class ProceduralRainOccluder : MonoBehaviour
    {
        public static HashSet<ProceduralRainOccluder> occluders = new HashSet<ProceduralRainOccluder>();
        public static bool isDirty = false;

        private void OnEnable()
        {
            occluders.Add(this);
            ProceduralRainOccluder.isDirty = true;
        }

        private void OnDisable()
        {
            occluders.Remove(this);
            isDirty = true;
        }

        private void OnDrawGizmos()
        {
            // Drawing a unit cube at the origin under the local-to-world matrix shows the box that
            // the transform's position, rotation and scale define.
            Gizmos.matrix = this.transform.localToWorldMatrix;

            Gizmos.color = new Color(0.3f, 0.5f, 1f, 0.5f);
            Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
            Gizmos.DrawCube(Vector3.zero, Vector3.one);
        }
    }
}
