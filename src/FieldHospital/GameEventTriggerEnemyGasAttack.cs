/*
 * Counts gas attacks announced by the combat events, adding one each time the event reports gas
 * enabled. The handler keeps the name OnArtilleryStrike although it serves the gas event.
 */
namespace FieldHospital {
    public class GameEventTriggerEnemyGasAttack : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                GameEvent.TriggerType t = GameEvent.TriggerType.EnemyGasAttack;
                return t;
            }
        }

        protected override void InitializeInner(ITriggerSource source) {
            Events.Gameplay.Combat.OnGasAttack += OnArtilleryStrike;
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Combat.OnGasAttack -= OnArtilleryStrike;
        }

        void OnArtilleryStrike(bool gasEnabled) {
            // Notifications with gasEnabled false add nothing.
            if (!gasEnabled) {
                return;
            }

            ChangeProgress(1);
        }
    } 
}
