/*
 * Completes when a scouting mission finishes. If GlobalMapManager already reports the configured
 * mission finished, initialization completes at once; otherwise it subscribes to scouting finish
 * events. An empty mission name makes the handler accept any mission's finish, while the
 * auto-complete check still passes that empty name to IsMissionFinished.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital {
    public class GameEventTriggerFinishScouting : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                var t = GameEvent.TriggerType.ScoutingEnd;
                return t;
            }
        }

        string mission;

        protected override void InitializeInner(ITriggerSource source) {
            mission = source.GetString("mission");

            if (!AutoComplete(1)) {
                Events.Gameplay.Scouting.OnFinish += OnScoutingMissionFinish;
            }
        }

        protected override bool AutoComplete(int count = 1) {
            if (!GlobalMapManager.IsMissionFinished(mission)) {
                return false;
            }

            return base.AutoComplete(count);
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Scouting.OnFinish -= OnScoutingMissionFinish;
        }

        void OnScoutingMissionFinish(string mission) {
            // The parameter shadows the field; with mission "m" configured, a finish of "n" is
            // ignored.
            if (!string.IsNullOrEmpty(this.mission) && mission != this.mission) {
                return;
            }
            ChangeProgress(1);
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("mission", typeof(string)));
                return retVal;
            }
        }
    }
}
