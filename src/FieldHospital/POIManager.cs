/*
 * Single scene-wide registry, reached through its MonoSingleton instance, of the soldier path
 * spots and POI side data found under it at Awake. FindSoldierSpot returns the spot nearest to a
 * given point, or null when there is no instance or no spots.
 */
using UnityEngine;
using Base;

namespace FieldHospital {
    public class POIManager : Base.MonoSingleton<POIManager> {
        private SoldierPathSpot[] enemySpawnPoints;

        public ActorSideDataPOI[] POIs { get; private set; }

        public override void Awake() {
            base.Awake();
            // Only spots on active children are gathered, whereas POIs include inactive ones.
            enemySpawnPoints = GetComponentsInChildren<SoldierPathSpot>();
            POIs = GetComponentsInChildren<ActorSideDataPOI>(true);
        }

        public static SoldierPathSpot FindSoldierSpot(Vector3 referencePoint) {
            if (MonoSingleton<POIManager>.Instance == null) { return null; }

            SoldierPathSpot spot = null;
            foreach (var point in MonoSingleton<POIManager>.Instance.enemySpawnPoints) {
                // Keeps the spot with the smallest FlatSqrDistanceTo the reference point; ties
                // keep the earlier spot.
                if (spot == null || spot.transform.position.FlatSqrDistanceTo(referencePoint) > point.transform.position.FlatSqrDistanceTo(referencePoint)) {
                    spot = point;
                }
            }

            return spot;
        }

        public override void OnDestroy() {
            base.OnDestroy();
        }
    }
}
