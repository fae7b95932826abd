/*
 * Tracks construction or upgrade of a building to the tier named by "buildingTier", a name ending
 * in "_t" and a digit. Initialization first checks whether the player's building room already
 * reaches that tier, and if not it listens for finished upgrades. It listens for upgrade progress
 * in either case, passing the room's progress percent for a matching id to ChangeProgress. Dispose
 * detaches both handlers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital {
    public class GameEventTriggerConstruct : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                GameEvent.TriggerType t = GameEvent.TriggerType.Construct;
                return t;
            }
        }

        string buildingTier;

        protected override void InitializeInner(ITriggerSource source) {
            buildingTier = source.GetString("buildingTier");

            // The finished-upgrade handler is only needed when the tier is not already reached;
            // the progress handler is subscribed regardless.
            if (!AutoComplete(1)) {
                Events.Building.Upgrade.OnFinish += OnBuildingUpgrade;
            }
            Events.Building.Upgrade.OnProgress += OnUpgradeProgress;
        }

        protected override bool AutoComplete(int count = 1) {
            var player = Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            if (string.IsNullOrEmpty(buildingTier)) {
                return false;
            }
            // For "old_hospital_t1": buildingName is "old_hospital", the single character after
            // the last "t" is "1", and targetTier becomes 1 - 1 = 0.
            var buildingName = buildingTier.Substring(0, buildingTier.LastIndexOf("_"));
            var targetTier = int.Parse(buildingTier.Substring(buildingTier.LastIndexOf("t") + 1, 1)) - 1; // ej: old_hospital_t1
            // Without a matching room the trigger cannot complete yet.
            var building = player.Actors.FindBuildingRoom(buildingName);
            if (building == null) {
                return false;
            }

            // Completes only when the room's UpgradeTier is at least targetTier; with targetTier
            // 0, a room at tier 0 passes.
            if (!string.IsNullOrEmpty(buildingTier) && targetTier > building.UpgradeTier) {
                return false;
            }

            return base.AutoComplete(count);
        }

        public override void Dispose() {
            base.Dispose();
            Events.Building.Upgrade.OnFinish -= OnBuildingUpgrade;
            Events.Building.Upgrade.OnProgress -= OnUpgradeProgress;
        }

        void OnBuildingUpgrade(BuildingRoom room, string upgrade) {

            // An empty filter accepts any building's finished upgrade; otherwise
            // room.BuildingIDTier must equal the full tier string.
            if (!string.IsNullOrEmpty(buildingTier) && buildingTier != room.BuildingIDTier) {
                return;
            }
            ChangeProgress(1);
        }

        void OnUpgradeProgress(BuildingRoom room, string id) {
            // The same filter, applied to the upgrade id instead of the room's tier id.
            if (!string.IsNullOrEmpty(buildingTier) && buildingTier != id) {
                return;
            }

            ChangeProgress(room.GetUpgradeProgressPercent(id));
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("buildingTier", typeof(string)));
                return retVal;
            }
        }
    }
}
