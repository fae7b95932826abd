/*
 * Tags a civilian path spot with a category set in the Inspector. IsBuilding checks for the
 * building category, and owner assignment does nothing here.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class CivilianPathSpot : ActorSideData
    {
        public enum Category
        {
            building,
            meetingSpot,
            itermediaryPoint
        }

        [SerializeField] private Category placeCategory;
        public Category PlaceCategory => placeCategory;
        public bool IsBuilding => placeCategory == Category.building;

        public override void OnActorOwnerAssigned()
        {
        }
    }
}
