/*
 * Moves an attacking soldier through two phases. In the first, it hops from cover to cover, with
 * Depth counting down toward a target depth, and it shoots at visible defenders between moves. In
 * the second, it leaves any holder, walks to the closest POI entry point and flags itself as in
 * the trench. Part1 hands over to Part2 only when Depth reaches 0. The two parts share the
 * behaviour's InTrench flag, the sneaking animator value and the enemy controller. Depth, the
 * cover and the timers are saved and restored through the serialization overrides, so a loaded
 * game resumes mid-advance.
 */
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using Base;

namespace FieldHospital
{
    public class AIBehaviourAttackTarget : AIBehaviourCombatBase
    {
        private const float COVER_SEEK_RETRY_TIME = 5f;
        public bool aggressive;

        public override BehaviourType Type
        {
            get { return BehaviourType.AttackTarget; }
        }

        public bool InTrench
        {
            get;
            private set;
        }

        /// <summary>
        /// Cover depth at which the advance stops: 1 for a soldier whose DummyAttacker param is
        /// positive, else 0. Part1 finishes only at Depth 0, so such a soldier stays at depth 1 and
        /// keeps attacking from there.
        /// </summary>
        private int TargetCoverDepth
        {
            get
            {
                if (Soldier.GetParam("DummyAttacker") > 0)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
        }

        private PlayerEnemyController EnemyController
        {
            get { return (Base.PlayersManager.GetPlayerAgent(GameConsts.PLAYER_REBEL_ID) as PlayerEnemy).EnemyController; }
        }

        public int CurrentDepth
        {
            get
            {
                // Once the behaviour has moved on to its second part (index 1), this reports 0.
                // Otherwise it reads the Depth of the cover part at index 0.
                return CurrentPart == 1 ? 0 : (GetPart<Part1_CoverMovement>(0) as Part1_CoverMovement).Depth;
            }
        }

        private int _sneakingAnimatorHash;

        protected override bool OnFire()
        {
            // Resetting here means a re-fired behaviour starts outside the trench. Part2.Update
            // uses this flag to run its off-mesh-link check only once.
            InTrench = false;
            return true;
        }

        public AIBehaviourAttackTarget()
        {
            // The sneaking float is set to 1 for non-aggressive soldiers in Part1.Fire and reset
            // to 0 in Part2.OnEnd.
            _sneakingAnimatorHash = Animator.StringToHash("Sneaking");
            AddPart(new Part1_CoverMovement());
            AddPart(new Part2_EnterTrench());
        }

        protected override void OnDispose()
        {
            base.OnDispose();
        }

        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            // Stored as "1"/"0". On apply, only "1" reads as true, and a missing key leaves the
            // field unchanged.
            container["aggressive"] = aggressive ? "1" : "0";
        }

        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);

            string value;

            if (container.TryGetValue("aggressive", out value))
            {
                aggressive = value == "1";
            }
        }

        private class Part1_CoverMovement : Part_Combat<AIBehaviourAttackTarget>
        {
            public int Depth
            {
                get;
                private set;
            }

            private HolderSlot _cover;

            /// <summary>
            /// A negative value means the wait for the current cover has not been chosen yet, and
            /// Update then picks it. A positive value counts down to the next cover move.
            /// </summary>
            private float _coverTimer;

            /// <summary>
            /// While positive, an attack is in progress and cover movement is suspended. When it
            /// runs out, the next attack attempt is scheduled 2 seconds later.
            /// </summary>
            private float _attackTimer;
            /// <summary>
            /// Countdown to the next attack attempt. It is held at -1 while an attack runs, so that
            /// it is rescheduled only when the attack ends.
            /// </summary>
            private float _nextAttackTimer;

            public override void Fire()
            {
                base.Fire();

                InitializeCombatData();

                if (Behaviour.aggressive == false)
                {
                    Behaviour.Soldier.Animator.SetFloat(Behaviour._sneakingAnimatorHash, 1);
                }

                // During a pending load, Depth and the cover come from
                // ApplyCustomSerializationData. Writing the sentinel and ordering a new move here
                // would discard the restored progress.
                if (!Base.GameSave.LoadPending)
                {
                    // 100 is a sentinel: InitializeNextCover sees it and replaces it with the
                    // maximum cover depth of the first chosen cover's holder.
                    Depth = 100;
                    InitializeNextCover();
                }
            }

            public override void Dispose()
            {
                base.Dispose();
                _cover = null;
            }

            public override void GetCustomSerializationData(Dictionary<string, string> container)
            {
                base.GetCustomSerializationData(container);
                container["depth"] = Depth.ToString();

                if (_cover)
                {
                    container["cover"] = SerializationHelperFH.SerializeHolderSlot(_cover);
                }

                container["coverTimer"] = SerializationHelper.SerializeFloat(_coverTimer);
                container["attackTimer"] = SerializationHelper.SerializeFloat(_attackTimer);
                container["nextAttackTimer"] = SerializationHelper.SerializeFloat(_nextAttackTimer);
            }

            public override void ApplyCustomSerializationData(Dictionary<string, string> container)
            {
                base.ApplyCustomSerializationData(container);

                string value;

                if (container.TryGetValue("depth", out value))
                {
                    // int.Parse throws on a malformed saved value instead of falling back to a
                    // default.
                    Depth = int.Parse(value);
                }

                if (container.TryGetValue("cover", out value))
                {
                    _cover = SerializationHelperFH.DeserializeHolderSlot(value);
                }

                if (container.TryGetValue("coverTimer", out value))
                {
                    _coverTimer = SerializationHelper.DeserializeFloat(value);
                }

                if (container.TryGetValue("attackTimer", out value))
                {
                    _attackTimer = SerializationHelper.DeserializeFloat(value);
                }

                if (container.TryGetValue("nextAttackTimer", out value))
                {
                    _nextAttackTimer = SerializationHelper.DeserializeFloat(value);
                }
            }

            public override bool IsFinished()
            {
                // Depth only drops through the decrement in Update, which stops at
                // TargetCoverDepth, so dummy attackers never finish this part there.
                return Depth == 0;
            }

            public override void Update()
            {
                // While ActorsBackToBehaviour is false, the whole tick is skipped, and none of the
                // timers advance.
                if (!ActorsBackToBehaviour)
                {
                    return;
                }

                // Clearing an invalid target also resets the weapon look-at, so the soldier stops
                // aiming at a downed or hidden defender.
                if (!CanAttackTarget())
                {
                    ClearTarget();
                }

                // AttackTick runs on every attack frame, including the one on which the timer
                // expires. The return keeps cover movement and rescheduling out of these frames.
                if (_attackTimer > 0f)
                {
                    _attackTimer -= DayTimeController.TimeFlowDeltaTime;

                    if (_attackTimer <= 0f)
                    {
                        _nextAttackTimer = 2f;
                    }

                    AttackTick();
                    return;
                }

                // Cover advance runs only above the target depth. After InitializeNextCover sets
                // the timer to -1, the first tick picks a wait time, later ticks count it down,
                // and expiry moves one depth closer.
                if (Depth > Behaviour.TargetCoverDepth)
                {
                    if (_coverTimer < 0f)
                    {
                        // The wait depends on whether the nearest defender is within the soldier's
                        // line-of-sight range of the cover.
                        if (_cover) // Find player nearby for cover wait time
                        {
                            Vector3 coverPosition = _cover.transform.position;
                            ActorHuman closestDefender = FindClosestDefender();

                            bool isPlayerNear = closestDefender != null;
                            if (isPlayerNear)
                            {
                                isPlayerNear = coverPosition.FlatDistanceTo(closestDefender.transform.position) <= Behaviour.Soldier.LineOfSight.Range;
                            }

                            _coverTimer = Behaviour.EnemyController.GetCoverWaitTime(isPlayerNear);
                        }
                        else
                        {
                            // With no cover, the 5-second retry counts down, and on expiry
                            // InitializeNextCover is tried again at the same depth, because Depth
                            // is not decremented.
                            _coverTimer = COVER_SEEK_RETRY_TIME;
                        }
                    }
                    else
                    {
                        _coverTimer -= DayTimeController.TimeFlowDeltaTime;

                        if (_coverTimer <= 0f)
                        {
                            if (_cover)
                            {
                                // Example: Depth 4 becomes 3, then 2. At 2 or less the soldier is
                                // marked detected, and a dummy attacker arriving exactly at 2 gets
                                // the DummyReadyToDie modifier.
                                Depth--;

                                if (Depth <= 2)
                                {
                                    Behaviour.Soldier.IsDetected = true;
                                }

                                if (Depth == 2 && (int)Behaviour.Soldier.GetParam("DummyAttacker") > 0)
                                {
                                    Behaviour.Soldier.SetParamModifier("DummyReadyToDie", 1.1f);
                                }
                            }

                            if (Depth > 0)
                            {
                                InitializeNextCover();
                            }

                            // Returning skips the attack countdown on the tick a new cover move is
                            // ordered.
                            return;
                        }
                    }
                }

                // Reached at the target depth and also while waiting in cover. Because
                // InitializeNextCover leaves this timer at -1, the first waiting tick tries an
                // attack at once.
                _nextAttackTimer -= DayTimeController.TimeFlowDeltaTime;

                if (_nextAttackTimer <= 0f)
                {
                    // A new defender is looked up only when the current one fails the check. If
                    // the closest one also fails, the next attempt comes 2 seconds later.
                    if (!CanAttackTarget())
                    {
                        Behaviour.AttackTarget = FindClosestDefender();
                    }

                    if (!CanAttackTarget())
                    {
                        ClearTarget();
                        _nextAttackTimer = 2f;
                        return;
                    }

                    // Starts a half-second attack. The -1 keeps rescheduling off until
                    // _attackTimer expires and sets it to 2.
                    _attackTimer = 0.5f;
                    remainingDelay = 0.5f;
                    _nextAttackTimer = -1;

                    // The detection event fires only on the transition from undetected, not on
                    // every attack.
                    if (Behaviour.Soldier.IsDetected == false)
                    {
                        Events.Gameplay.Combat.OnEnemyDetected.Invoke();
                    }

                    Behaviour.Soldier.IsDetected = true;
                }
            }

            public override void RareUpdate()
            {

            }

            /// <summary>
            /// Asks the controller for a free cover at the current Depth, passing the holder the
            /// soldier is in (or null). It then resets the timers, reserves the slot and orders the
            /// move, along a spline path when one exists.
            /// </summary>
            private void InitializeNextCover()
            {
                Actor slotOwner = Behaviour.Soldier.ActorContaining;
                _cover = Behaviour.EnemyController.FindFreeCoverAtDepth(Depth, slotOwner ? slotOwner.Holder : null);

                if (_cover == null)
                {
                    // _cover stays null, so Update counts down this retry time and then calls back
                    // in.
                    _coverTimer = COVER_SEEK_RETRY_TIME;                    
                    return;
                }

                // With all three timers at -1, the wait is recomputed, no attack is running, and
                // the next attack attempt comes on the first tick that reaches that code.
                _coverTimer = -1;
                _attackTimer = -1;
                _nextAttackTimer = -1;
                Behaviour.SetAnimatorBool(attackAnimationLoopHash, false);

                SoldierPathSpot currentSpot = null;

                // On the first pick, the starting spot comes from the soldier's world position.
                // Later picks use the spot of the slot the soldier holds in its building, and
                // currentSpot stays null outside a building.
                if (Depth == 100)
                {
                    Depth = Behaviour.EnemyController.GetMaxDepthOfCover(_cover.Holder);
                    currentSpot = POIManager.FindSoldierSpot(Behaviour.Soldier.transform.position);
                }
                else
                {
                    if (Behaviour.Soldier.ActorContaining is ActorBuilding building)
                    {
                        HolderSlot oldHolderSlot = building.Holder.GetActorsSlot(Behaviour.Soldier);
                        currentSpot = Behaviour.EnemyController.FindSpotOf(oldHolderSlot);
                    }
                }

                _cover.Reserve(Behaviour.Soldier);
                SoldierPathSpot newSpot = Behaviour.EnemyController.FindSpotOf(_cover);
                BezierSpline4PointWide spline = SoldierSplinesHolder.FindPathBetween(currentSpot, newSpot);

                // When FindPathBetween returns no spline, the soldier is ordered to enter the
                // cover slot directly instead of following a path.
                if (spline)
                {
                    // Has Path
                    Behaviour.OrderActor(BehaviourType.LeaveEnterHolderSplinesWithLerp, Behaviour.Soldier, null, _cover.Holder.Actor, spline);
                }
                else
                {
                    // Has no Path
                    Behaviour.OrderActor(BehaviourType.LeaveEnterHolder, Behaviour.Soldier, null, _cover.Holder.Actor, _cover);
                }
            }

            private bool CanAttackTarget()
            {
                ActorHuman target = Behaviour.AttackTarget;
                // A target counts only when it exists, is healthy and its position is in the
                // soldier's line of sight.
                return target != null && target.IsHealthy() && Behaviour.Soldier.LineOfSight.IsInSight(target.transform.position);
            }

            private void ClearTarget()
            {
                Behaviour.AttackTarget = null;
                ActorSideDataWeapon weaponData = Behaviour.Soldier.GetSideData<ActorSideDataWeapon>();
                if (weaponData)
                {
                    weaponData.ActorLookAt(null);
                }
            }

            public override void OnEnd()
            {
                base.OnEnd();
                // Turning off the attack loop and dropping the target here keeps the soldier from
                // aiming while Part2 walks it to the trench.
                Behaviour.SetAnimatorBool(attackAnimationLoopHash, false);
                ClearTarget();
            }

            private ActorHuman FindClosestDefender()
            {
                // The closest defender is taken from the main player's actors, measured from this
                // soldier's position.
                return (Base.PlayersManager.GetPlayerAgent(GameConsts.PLAYER_MAIN_ID) as PlayerGameAgent).Actors.FindClosestDefender(Behaviour.Soldier.transform.position);
            }
        }

        private class Part2_EnterTrench : Part<AIBehaviourAttackTarget>
        {
            private Vector3 _movementTarget;

            public override void Fire()
            {
                base.Fire();

                // The soldier leaves any holder it is inside before it is sent to the closest POI
                // entry point.
                if (Behaviour.Soldier.ActorContaining)
                {
                    Behaviour.Soldier.ActorContaining.Holder.ActorLeave(Behaviour.Soldier);
                }

                _movementTarget = Behaviour.EnemyController.GetClosestPOIEntryPoint(Behaviour.Soldier.transform.position);
                Behaviour.Soldier.Movement.MoveTo(_movementTarget);
            }

            public override bool IsFinished()
            {
                // The part finishes when the soldier is no longer healthy or is within a flat
                // squared distance of 0.5 of the target, which is about 0.71 units.
                return Behaviour.Soldier.IsHealthy() == false
                       || Behaviour.Soldier.transform.position.FlatSqrDistanceTo(_movementTarget) < 0.5f;
            }

            public override void OnEnd()
            {
                base.OnEnd();

                // If no off-mesh link was crossed on the way, the InTrench modifier is applied on
                // arrival instead, so it ends at 1 either way. The InTrench property itself is not
                // set here.
                if (Behaviour.InTrench == false)
                {
                    Behaviour.Soldier.SetParamModifier("InTrench", 1f);
                }

                // Restores normal speed and clears the sneaking value that Part1 set for
                // non-aggressive soldiers.
                Behaviour.Soldier.SetMovementSpeed(1f);
                Behaviour.Soldier.Animator.SetFloat(Behaviour._sneakingAnimatorHash, 0);
            }

            public override void Update()
            {
                if (Behaviour.InTrench)
                {
                    return;
                }

                // Crossing an off-mesh link marks the soldier as in the trench. The check at the
                // top stops this from repeating on later ticks.
                if (Behaviour.Soldier.Movement is NavAgentNative agent && agent.NavAgent.isOnOffMeshLink)
                {
                    Behaviour.InTrench = true;
                    Behaviour.Soldier.SetParamModifier("InTrench", 1f);
                }
            }

            public override void RareUpdate() { }
        }     
    }   
}
