/*
 * Adds one to progress per artillery strike on the map, regardless of position, target, count or
 * strike type; it subscribes on initialization and unsubscribes on Dispose.
 */
using UnityEngine;

namespace FieldHospital {
    public class GameEventTriggerEnemyArtilleryAttack : GameEventTrigger {
        public override GameEvent.TriggerType EnumType {
            get {
                GameEvent.TriggerType t = GameEvent.TriggerType.EnemyArtilleryAttack;
                return t;
            }
        }

        protected override void InitializeInner(ITriggerSource source) {
            Events.Gameplay.Map.OnArtilleryStrike += OnArtilleryStrike;
        }

        public override void Dispose() {
            base.Dispose();
            Events.Gameplay.Map.OnArtilleryStrike -= OnArtilleryStrike;
        }

        void OnArtilleryStrike(Vector3 pos, Actor target, int count, ArtilleryAttackController.StrikeType type) {
            // A strike that reports several hits through count still adds only 1.
            ChangeProgress(1);
        }
    }
}
