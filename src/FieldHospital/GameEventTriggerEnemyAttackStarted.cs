/*
 * Counts started enemy attacks, adding one to progress for each combat attack event between
 * initialization and Dispose.
 */
namespace FieldHospital {
    public class GameEventTriggerEnemyAttackStarted : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                GameEvent.TriggerType t = GameEvent.TriggerType.EnemyAttackStarted;
                return t;
            }
        }

        protected override void InitializeInner(ITriggerSource source) {
            Events.Gameplay.Combat.OnAttack += OnAttack;
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Combat.OnAttack -= OnAttack;
        }

        void OnAttack() {
            // Each attack event adds exactly one.
            ChangeProgress(1);
        }
    }
}
