/*
 * Sends an AI-driven ambulance from where it stands to a point outside the player's admission
 * tent, waits there until its holder reports one actor inside, drives back to where it started and
 * then removes itself and its driver. The constructor queues four nested parts in that order; each
 * part reads the vehicle and driver through the shared Behaviour reference. OnFire must run before
 * the return leg, because it records the start position that Part3_MoveBack later drives to. Both
 * moving parts keep a far-below-world sentinel target until a valid navigation point is found.
 */
using UnityEngine;
using Base;

namespace FieldHospital
{
    public class AIBehaviourAmbulance : AIBehaviour
    {
        public override BehaviourType	 Type => BehaviourType.Ambulance;

        private Vector3 initialPos;

        /// <summary>
        /// The actor list is expected to hold the vehicle at index 0 and the driver at index 1; the
        /// "as" casts yield null if the types differ.
        /// </summary>
        public ActorVehicle Ambulance => actors[0] as ActorVehicle;
        public ActorHuman Driver => actors[1] as ActorHuman;

        /// <summary>
        /// Compares CurrentPart with 1, the index that the waiting part has in the constructor's
        /// add order when counting from zero.
        /// </summary>
        public bool WaitingWithWounded => CurrentPart == 1;

        public AIBehaviourAmbulance()
        {
            AddPart(new Part1_MoveToCamp());
            AddPart(new Part2_WaitWithWounded());
            AddPart(new Part3_MoveBack());
            AddPart(new Part4_Despawn());
        }
        
        
        protected override bool OnFire()
        {
            // Captured once at start so Part3_MoveBack can return the ambulance to this exact
            // spot.
            initialPos = this.Ambulance.transform.position;
            this.Ambulance.StartEngine();
            return true;
        }

        protected override void OnDispose()
        {
           
        }

        private class Part1_MoveToCamp : Part<AIBehaviourAmbulance>
        {
            private Vector3 target;
            public override void Fire()
            {
                base.Fire();

                // Sentinel with y = -100000; RareUpdate treats any y below -10000 as "no target
                // yet" and retries FindTarget, and IsFinished cannot succeed while it stands.
                target = Vector3.one * -100000f;
                FindTarget();
            }

            public override bool IsFinished()
            {
                // Finished once within 1 unit, since squared distance below 1 means distance below
                // 1.
                return Vector3.SqrMagnitude(target - Behaviour.Ambulance.transform.position) < 1f;
            }

            public override void RareUpdate()
            {
                if (target.y < -10000f)
                {
                    FindTarget();
                    return;
                }
                // Re-issues the move when the vehicle has nearly stopped short of the target, so a
                // stalled drive is resumed.
                if (Behaviour.Ambulance.CurrentSpeed < 1f && Vector3.SqrMagnitude(Behaviour.Ambulance.transform.position - target) > 1f)
                {
                    Behaviour.Ambulance.MoveTo(target);
                }
            }

            public override void Update()
            {

            }

            private void FindTarget()
            {
                var getInstance = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
                // If the tent or its nearest door is missing, the target stays at the sentinel and
                // the search repeats on the next RareUpdate.
                var admissionTent = getInstance.Actors.FindBuilding("admission_tent");
                if (!admissionTent)
                    return;
                var doorPoint = admissionTent.Holder.GetClosestDoor(Behaviour.Ambulance.transform.position);
                if (doorPoint == null)
                {
                    return;
                }

                var dirToAmbulance = (doorPoint.EntryPoint - admissionTent.transform.position).normalized;

                // Places the stop 24 units from the tent centre along the centre-to-door
                // direction; for a tent at (0,0,0) and a door entry at (3,0,4), the direction is
                // (0.6,0,0.8) and the point is (14.4,0,19.2).
                var point = admissionTent.transform.position + dirToAmbulance * 24f; 
                // Snaps the point onto the ambulance's navigable area within 10 units; on failure
                // the target is left unchanged.
                if (NavigationConfig.Current.SamplePosition(
                    ref point,
                    Behaviour.Ambulance.Movement.AreaMask,
                    10f
                ))
                {
                    target = point;
                    Behaviour.Ambulance.MoveTo(target);
                }
            }
        }

        private class Part2_WaitWithWounded : Part<AIBehaviourAmbulance>
        {
            public override void Fire()
            {
                base.Fire();
            }

            public override bool IsFinished()
            {
                // The part ends only when the holder reports exactly one actor inside.
                return Behaviour.Ambulance.Holder.CountActorsInside(null) == 1;
            }

            public override void RareUpdate()
            {
                
            }

            public override void Update()
            {
                
            }
        }
     
        private class Part3_MoveBack : Part<AIBehaviourAmbulance>
        {
            private Vector3 target;
            public override void Fire()
            {
                base.Fire();
                
                target = Vector3.one * -100000f;
                FindTarget();
            }

            public override bool IsFinished()
            {
                return Vector3.SqrMagnitude(target - Behaviour.Ambulance.transform.position) < 1f;
            }

            public override void RareUpdate()
            {
                // Unlike the outbound leg, this only retries finding the target and does not
                // re-issue MoveTo when the vehicle stops.
                if (target.y < -10000f)
                {
                    FindTarget();
                }
            }

            public override void Update()
            {
                
            }

            private void FindTarget()
            {
                var point = Behaviour.initialPos;
                if (NavigationConfig.Current.SamplePosition(
                    ref point,
                    Behaviour.Ambulance.Movement.AreaMask,
                    10f
                ))
                {
                    target = point;
                    Behaviour.Ambulance.MoveTo(target);
                }
            }
        }
        
        private class Part4_Despawn : Part<AIBehaviourAmbulance>
        {
            public override void Fire()
            {
                base.Fire();
                // Set together with IsFinished returning true, so this last part ends right after
                // firing.
                AutoComplete = true;
                
                var ambulance = Behaviour.Ambulance;
                var driver = Behaviour.Driver;
                // The engine is stopped first, then the driver is killed before the vehicle, both
                // with the same true flag.
                ambulance.StopEngine();
                driver.KillActor(true);
                ambulance.KillActor(true);
            }

            public override bool IsFinished()
            {
                return true;
            }

            public override void RareUpdate()
            {
              
            }

            public override void Update()
            {
              
            }
        }
    }
}
