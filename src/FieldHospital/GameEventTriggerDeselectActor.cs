/*
 * Completes when a matching actor stops being selected. The filter is the "building" value, or the
 * "job" value when building is empty, and the inherited IsValidActor decides what matches. At
 * initialization, if the first player's current selection is not a matching actor, the trigger
 * auto-completes at once; otherwise it waits for a deselect event of a matching actor.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital {
    public class GameEventTriggerDeselectActor : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                var t = GameEvent.TriggerType.DeselectActor;
                return t;
            }
        }

        string actorFilter;
        protected override void InitializeInner(ITriggerSource source) {
            var building = source.GetString("building");
            var job = source.GetString("job");
            // Building takes priority: with building "x" and job "y", the filter is "x".
            actorFilter = string.IsNullOrEmpty(building) ? job : building;
            if (!AutoComplete(1)) {
                Events.Player.Selection.OnDeselect += OnDeselect;
            }
        }

        protected override bool AutoComplete(int count = 1) {
            var agent = Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            var actor = agent.Selection.GetSelected() as Actor;
            // Reversed from the other triggers: a matching actor that is still selected blocks
            // completion, and any selection IsValidActor rejects lets base completion run.
            if (IsValidActor(actor, actorFilter)) {
                return false;
            }

            return base.AutoComplete(count);
        }

        public override void Dispose() {
            base.Dispose();
            Events.Player.Selection.OnDeselect -= OnDeselect;
        }

        void OnDeselect(ISelectable actor) {
            // Selectables that are not Actor become null through the as cast and are passed to
            // IsValidActor that way.
            if (!IsValidActor(actor as Actor, actorFilter)) {
                return;
            }

            ChangeProgress(1);
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("building", typeof(string)));
                retVal.Add(new KeyValuePair<string, Type>("job", typeof(string)));
                return retVal;
            }
        }
    }
}
