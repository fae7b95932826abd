/*
 * Counts finished enemy attacks by adding one to progress each time the combat defense-complete
 * event fires. The handler named OnAttack is subscribed in initialization and removed in Dispose.
 */
namespace FieldHospital {
    public class GameEventTriggerEnemyAttackFinished : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                GameEvent.TriggerType t = GameEvent.TriggerType.EnemyAttackFinished;
                return t;
            }
        }

        protected override void InitializeInner(ITriggerSource source) {
            // Listens to the same event as the defense-complete trigger, not to Combat.OnAttack.
            Events.Gameplay.Combat.OnDefenseComplete += OnAttack;
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Combat.OnDefenseComplete -= OnAttack;
        }

        void OnAttack() {
            ChangeProgress(1);
        }
    } 
}
