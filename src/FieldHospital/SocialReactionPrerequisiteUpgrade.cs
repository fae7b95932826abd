/*
 * One-shot prerequisite armed when a finished upgrade's name equals the configured type, and
 * consumed by the next Meets that returns true.
 */
namespace FieldHospital
{
    public class SocialReactionPrerequisiteUpgrade : NoActorsSocialReactionPrerequisite
    {
        private readonly string upgradeType;
        private bool met;

        public SocialReactionPrerequisiteUpgrade(string type)
        {
            upgradeType = type;
            Events.Building.Upgrade.OnFinish += OnUpgradeFinished;
        }

        public override void OnDestroy()
        {
            Events.Building.Upgrade.OnFinish -= OnUpgradeFinished;
        }

        /// <summary>
        /// Upgrades of other types leave the flag alone; several matching upgrades before a check
        /// still give a single pass.
        /// </summary>
        private void OnUpgradeFinished(BuildingRoom room, string upgrade)
        {
            if (upgrade == upgradeType)
            {
                met = true;
            }
        }

        public override bool Meets()
        {
            if (!met)
            {
                return false;
            }

            met = false;
            return true;
        }
    }
}
