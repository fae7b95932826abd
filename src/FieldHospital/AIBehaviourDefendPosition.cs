/*
 * Holds a soldier at a position and fires at one target until a stop condition is met. Firing
 * starts only once the soldier is inside a containing actor and its holder has assigned it a slot.
 * The combat loop ends when the target is null or unhealthy, when three strikes have landed, or
 * when the target is no longer running an attack behaviour or is in a trench.
 */
using System;
using UnityEngine;

namespace FieldHospital
{
    public class AIBehaviourDefendPosition : AIBehaviourCombatBase
    {
        /// <summary>
        /// The strike count after which the loop ends so that a new target can be chosen.
        /// </summary>
        private const int SHOTS_TO_CHANGE_TARGET = 3;
        private int _shotsTaken = 0;

        public override BehaviourType Type => BehaviourType.DefendPosition;
        public AIBehaviourDefendPosition():base()
        {
            AddPart(new Part_DefenseLoop());
        }

        protected override void OnDispose()
        {
            base.OnDispose();
        }

        protected override bool OnFire()
        {
            _shotsTaken = 0;
            // Takes the first side target. The result is null when that entry is not an
            // ActorHuman, which IsFinished then treats as done.
            AttackTarget = sideTargets[0] as ActorHuman;
            return base.OnFire();
        }

        private class Part_DefenseLoop : Part_Combat<AIBehaviourDefendPosition>
        {
            private bool isInSlot = false;

            public override void Fire()
            {
                base.Fire();

                isInSlot = false;
                CheckIfInSlot();
            }

            public override bool IsFinished()
            {
                if (Behaviour.AttackTarget == null)
                {
                    return true;
                }

                if (Behaviour._shotsTaken >= SHOTS_TO_CHANGE_TARGET)
                {
                    return true;
                }

                if (!Behaviour.AttackTarget.IsHealthy())
                {
                    return true;
                }

                var targetsBehaviour = Behaviour.AttackTarget.GetCurrentBehaviour<AIBehaviourAttackTarget>(true);
                // Ends the loop once the target is no longer running an AIBehaviourAttackTarget,
                // or is sheltered in a trench.
                if (targetsBehaviour == null || targetsBehaviour.InTrench)
                {
                    return true;
                }

                return false;
            }
            public override void RareUpdate()
            {
                // The slot check is polled at the slower rate and stops once a slot is found. Fire
                // resets the flag.
                if (isInSlot)
                {
                    return;
                }

                CheckIfInSlot();
            }
            public override void Update()
            {
                if (!isInSlot)
                {
                    return;
                }

                // Checked again here so that no shot is fired after a stop condition has become
                // true between the part's regular checks.
                if (IsFinished())
                {
                    return;
                }

                // The 2.5 range margin widens the sight test. Frames where the target is out of
                // sight deal no damage and add nothing to the strike count.
                if (!Behaviour.Soldier.LineOfSight.IsInSight(Behaviour.AttackTarget.transform.position, rangeMargin: 2.5f))
                {
                    return;
                }

                AttackTick();
                
                if(StruckThisFrame)
                {
                    // Only actual strikes count toward SHOTS_TO_CHANGE_TARGET, not every attack
                    // attempt.
                    Behaviour._shotsTaken++;
                }
            }

            private void CheckIfInSlot()
            {
                if (Behaviour.Soldier.ActorContaining == null)
                {
                    return;
                }

                if (Behaviour.Soldier.ActorContaining.Holder.GetActorsSlot(Behaviour.Soldier) == null)
                {
                    return;
                }

                isInSlot = true;
                // Combat data is set up only after the soldier is in its slot, so AttackTick in
                // Update always runs after initialization.
                InitializeCombatData();
            }
        }
    }
}
