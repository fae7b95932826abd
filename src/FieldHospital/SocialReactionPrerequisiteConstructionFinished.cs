/*
 * Single-actor prerequisite armed by any finished building upgrade, and passed only by a human
 * whose current behaviour is AIBehaviourUpgradeRoom.
 */
using UnityEngine;

namespace FieldHospital
{
    public class SocialReactionPrerequisiteConstructionFinished : SingleActorSocialReactionPrerequisite
    {
        private bool upgradeFinished = false;

        public SocialReactionPrerequisiteConstructionFinished()
        {
            Events.Building.Upgrade.OnFinish += OnAnyUpgradeFinished;
        }

        public override void OnDestroy()
        {
            Events.Building.Upgrade.OnFinish -= OnAnyUpgradeFinished;
        }

        private void OnAnyUpgradeFinished(BuildingRoom room, string upgrade)
        {
            upgradeFinished = true;
        }

        public override bool Meets(ActorHuman human)
        {
            if (!upgradeFinished || !(human.CurrentBehaviour is AIBehaviourUpgradeRoom))
            {
                return false;
            }

            // The flag clears only on a pass, so several upgrades before a matching human is
            // checked give a single pass.
            upgradeFinished = false;
            return true;
        }
    }
}
