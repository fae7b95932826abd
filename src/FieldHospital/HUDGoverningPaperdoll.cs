/*
 * Places one marker on a paperdoll at the patient's wounded limb. Each limb has its own array of
 * anchor transforms, and the marker goes to the first anchor. For physical wounds with at least
 * two anchors, the marker is placed along the segment between the first two anchors at a point
 * taken from the patient's seed. Assigning null hides the marker.
 */
using Base;
using FieldHospital;
using UnityEngine;

namespace FieldHospital
{
    public class HUDGoverningPaperdoll : MonoBehaviour, IViewElement<ActorHuman>
    {
        #region Components
        [SerializeField] private Transform[] paperdollLeftArm = null;
        [SerializeField] private Transform[] paperdollRightArm = null;
        [SerializeField] private Transform[] paperdollLeftLeg = null;
        [SerializeField] private Transform[] paperdollRightLeg = null;
        [SerializeField] private Transform[] paperdollHead = null;
        [SerializeField] private Transform[] paperdollTorso = null;
        [SerializeField] private Transform paperdollMarker = null;
        #endregion

        public void UpdateVisuals(ActorHuman actor)
        {
            ToggleVisuals(actor);
            if (!actor) return;

            var data = GameData.Injuries[actor.GetFirstHealableState().StateID];
            // Only the wound type "physical" enables the spread along a limb.
            var type = data.type;

            var random = actor.RandomSeed;

            var limb = actor.GetWoundedLimb(false);
            var isPhysical = type == "physical";

            Transform[] paperdollLimb = null;
            // Each of the six limbs maps to its own anchor array.
            switch (limb)
            {
                case ActorHuman.Limb.Head: paperdollLimb = paperdollHead; break;
                case ActorHuman.Limb.Torso: paperdollLimb = paperdollTorso; break;
                case ActorHuman.Limb.ArmL: paperdollLimb = paperdollLeftArm; break;
                case ActorHuman.Limb.ArmR: paperdollLimb = paperdollRightArm; break;
                case ActorHuman.Limb.LegL: paperdollLimb = paperdollLeftLeg; break;
                case ActorHuman.Limb.LegR: paperdollLimb = paperdollRightLeg; break;
            }

            // With an empty array the marker keeps its current position.
            var targetPosition = paperdollLimb.Length != 0
                ? paperdollLimb[0].position
                : paperdollMarker.transform.position;

            if (isPhysical)
            {
                // For example, a seed of 123456 gives 23456 / 100000 ≈ 0.23, so about a quarter of
                // the way from the first anchor to the second. Any further anchors are not used.
                if (paperdollLimb.Length > 1)
                {
                    targetPosition = Vector3.Lerp(
                        paperdollLimb[0].position,
                        paperdollLimb[1].position, (random % 100000) / 100000f);
                }
            }

            paperdollMarker.transform.position = targetPosition;
        }

        public void ToggleVisuals(bool toggle)
        {
            // Only the marker is hidden; the body drawing stays visible.
            paperdollMarker.gameObject.SetActive(toggle);
        }
    }
}
