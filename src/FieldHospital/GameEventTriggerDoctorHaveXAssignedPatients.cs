/*
 * Tracks the largest number of wounded patients assigned to any single doctor for the first
 * player. The count comes from each wounded actor's "DoctorToOperate" parameter, tallied per
 * doctor in a pooled dictionary. Initialization auto-completes with that count clamped to
 * ProgressMax. If that does not complete, every "admission" fate decision recomputes the count and
 * hands it to ForceProgress instead of ChangeProgress.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital {
    public class GameEventTriggerDoctorHaveXAssignedPatients : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                var t = GameEvent.TriggerType.DoctorHaveXAssignedPatients;
                return t;
            }
        }

        protected override void InitializeInner(ITriggerSource source) {
            if (!AutoComplete(1)) {
                Events.Gameplay.Wounded.OnFateDecided += OnFateDecided;
            }
        }

        protected override bool AutoComplete(int count = 1) {
            var highestCount = GetHighestDoctorsAssigment();
            // With 5 patients on one doctor and ProgressMax 3, the value passed on is 3; the int
            // cast drops any fraction of ProgressMax.
            if (highestCount > ProgressMax) {
                highestCount = (int)ProgressMax;
            }
            return base.AutoComplete(highestCount);
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Wounded.OnFateDecided -= OnFateDecided;
        }

        void OnFateDecided(string type) {
            // Fate decisions of other types leave progress unchanged.
            if (type != "admission") {
                return;
            }

            var highestCount = GetHighestDoctorsAssigment();
            ForceProgress(highestCount);
        }
        
        int GetHighestDoctorsAssigment() {
            // With no players the method returns 0 before GetPlayerAgent(0) is called.
            if (Base.PlayersManager.PlayersCount == 0) {
                return 0;
            }

            int highestCount = 0;
            var agent = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            var actors = agent.WoundedActors.Container;
            if (actors == null) {
                return 0;
            }

            // Borrowed from the generic pool and handed back before the method returns; keys are
            // float doctor indices.
            Dictionary<float, int> doctorAssign = Base.ObjectPool.GetFromGenericPool<Dictionary<float, int>>();

            foreach (var actor in actors) {
                // A parameter of 0 becomes -1 and is skipped as unassigned; a parameter of 2
                // becomes doctor 1.
                var doctorID = actor.GetParam("DoctorToOperate") - 1f; // -1 porque los indexores de slots en un prefabricado empiezan en 1 y no en 0
                if (doctorID >= 0) {
                    if (doctorAssign.ContainsKey(doctorID)) {
                        doctorAssign[doctorID] += 1;
                    } else {
                        doctorAssign.Add(doctorID, 1);
                    }

                    // The running maximum is updated as each tally grows, so no second pass is
                    // needed; patients on doctors 1, 1 and 2 give 2.
                    if (highestCount < doctorAssign[doctorID]) {
                        highestCount = doctorAssign[doctorID];
                    }
                }
            }

            // The dictionary must not be touched after it goes back to the pool.
            Base.ObjectPool.ReturnToGenericPool(doctorAssign);

            return highestCount;
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("count", typeof(int)));
                return retVal;
            }
        }
    }
}
