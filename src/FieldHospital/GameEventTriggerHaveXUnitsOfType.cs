/*
 * Completes by comparing the first player's count of actors of a job against a configured number,
 * using less, equal or more. It extends the own-actors-of-job trigger, reads "compare" and
 * "countUnits" before the base initialization, and overrides the death and state-change handlers
 * to recheck the comparison. AutoComplete passes 1 to the base when the comparison holds and 0
 * otherwise.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital {
    public class GameEventTriggerHaveXUnitsOfType : GameEventTriggerOwnXActorsOfJob {
        public override GameEvent.TriggerType EnumType {
            get {
                GameEvent.TriggerType t = GameEvent.TriggerType.HaveXUnitsOfType;
                return t;
            }
        }

        /// <summary>
        /// Member order fixes the integer mapping: 0 is less, 1 is equal, 2 is more.
        /// </summary>
        enum Compare {
            less,
            equal,
            more
        }

        Compare compare;
        int unitsCount;

        protected override void InitializeInner(ITriggerSource source) {
            // An integer outside 0 to 2 matches no case in CheckCompare, which then returns false.
            compare = (Compare)source.GetInt("compare");
            unitsCount = source.GetInt("countUnits");
            // The fields are set first so that any comparison reached during base initialization
            // sees the configured values.
            base.InitializeInner(source);
        }

        public override void Dispose() {
            base.Dispose();
        }

        protected override bool AutoComplete(int count = 1) {
            if (CheckCompare()) {
                return base.AutoComplete(1);
            }

            return base.AutoComplete(0);
        }

        protected override void OnActorDeath(Actor actor, bool dispose) {
            var human = actor as ActorHuman;
            // Only humans of the tracked job, taken from the base class's job field, are
            // considered.
            if (human == null || !human.IsJob(job)) {
                return;
            }

            // Each qualifying event while the comparison holds adds 1, so two such deaths add 2.
            if (CheckCompare()) {
                ChangeProgress(1);
            }
        }

        protected override void OnActorStateChange(Actor actor) {
            var human = actor as ActorHuman;
            if (human == null || !human.IsJob(job)) {
                return;
            }

            if (CheckCompare()) {
                ChangeProgress(1);
            }
        }

        bool CheckCompare() {
            // With total 4 and unitsCount 5, less is true while equal and more are false.
            var total = Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.CountActors(job, false, false, true);
            switch (compare) {
                case Compare.less:
                    return total < unitsCount;
                case Compare.more:
                    return total > unitsCount;
                case Compare.equal:
                    return total == unitsCount;
            }

            // Reached only for compare values outside the enum.
            return false;
        }

        static List<KeyValuePair<string, Type>> InConnectors {
            get {
                var retVal = new List<KeyValuePair<string, Type>>();
                retVal.Add(new KeyValuePair<string, Type>("countUnits", typeof(float)));
                retVal.Add(new KeyValuePair<string, Type>("job", typeof(string)));
                retVal.Add(new KeyValuePair<string, Type>("compare", typeof(Compare)));
                return retVal;
            }
        }
    }
}
