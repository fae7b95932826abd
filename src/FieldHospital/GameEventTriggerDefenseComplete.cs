/*
 * Adds one to progress for each completed defense reported by the combat events, subscribing on
 * initialization and unsubscribing on Dispose; no source values are read.
 */
using UnityEngine;

namespace FieldHospital {
    public class GameEventTriggerDefenseComplete : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                var t = GameEvent.TriggerType.DefenseComplete;
                return t;
            }
        }

        protected override void InitializeInner(ITriggerSource source) {
            Events.Gameplay.Combat.OnDefenseComplete += OnDefenseComplete;
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Combat.OnDefenseComplete -= OnDefenseComplete;
        }

        void OnDefenseComplete() {
            // Each notification counts once, so three completed defenses add 3.
            ChangeProgress(1);
        }

    }
}
