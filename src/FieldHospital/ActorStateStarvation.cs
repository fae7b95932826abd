/*
 * Slows medics while starvation is active: OnFire sets a medic's movement speed from
 * starvation_data and OnDispose resets it to 1. Non-human actors have the state removed at once,
 * and updates do nothing.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class ActorStateStarvation : ActorStateEffect
    {
        public override string Type => "starvation";

        private ActorHuman Human => Actor as ActorHuman;

        protected override void OnFire(List<string> parameters)
        {
            if (Human == null)
            {
                State.Remove();
                return;
            }

            if (Human.IsJob("medic"))
            {
                Human.SetMovementSpeed(GameData.Etc.starvation_data.medic_move_speed_float);
            }
        }

        protected override void OnDispose()
        {
            if (Human && Human.IsJob("medic"))
            {
                Human.SetMovementSpeed(1f);
            }
        }

        protected override void OnRareUpdate(int count)
        {
        }
    }
}
