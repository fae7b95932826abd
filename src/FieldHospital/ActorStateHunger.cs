/*
 * Applies hunger to a human actor. A non-human has its state removed at once, and a medic's
 * movement speed is set to the configured hunger value on firing and back to 1 on disposal.
 */
namespace FieldHospital
{
    public class ActorStateHunger : ActorStateEffect
    {
        private ActorHuman Human { get { return Actor as ActorHuman; } }

        public override string Type
        {
            get
            {
                return "hunger";
            }
        }

        protected override void OnFire(System.Collections.Generic.List<string> parameters)
        {
            // Remove sets the remaining time to 0, so the instance reports ShouldBeDisposed and
            // the effect does nothing further.
            if (!Human)
            {
                State.Remove();
                return;
            }
            if(Human.IsJob("medic"))
            {
                Human.SetMovementSpeed(Base.GameData.Etc.hunger_data.medic_move_speed_float);
            }
        }

        protected override void OnDispose()
        {
            if (Human && Human.IsJob("medic"))
            {
                Human.SetMovementSpeed(1);
            }
        }

        protected override void OnRareUpdate(int count)
        {
        }

    }
}
