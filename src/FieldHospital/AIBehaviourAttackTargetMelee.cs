/*
 * Runs a one-on-one melee duel for either side. On fire, the soldier leaves its holder but keeps
 * its slot reserved and switches to the running weapon holder. On dispose or load, a healthy
 * main-player soldier is put back into that slot with the standing holder. In Part_Melee, a rebel
 * picks a target inside the POI given as the first side target, or mirrors the target of the actor
 * given as the second, and walks into range. It then forces the target into its own paired melee
 * behaviour. The two sides take turns through _isAttackingNext: a non-lethal hit passes the turn,
 * and a lethal one plays matching finisher animations.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital
{
    public class AIBehaviourAttackTargetMelee : AIBehaviourCombatBase
    {
        /// <summary>
        /// Turn flag: only the side holding true calls AttackTick, and a non-lethal hit hands the
        /// turn to the opponent.
        /// </summary>
        private bool _isAttackingNext;
        /// <summary>
        /// The slot and its container are remembered so that EnterToSlot can put the soldier back
        /// when the duel ends.
        /// </summary>
        private HolderSlot slot;
        private Actor actorContainer;

        public override BehaviourType Type
        {
            get { return BehaviourType.AttackTargetMelee; }
        }

        public override int GraceStacksMax
        {
            get { return 2; }
        }

        private ActorBuilding TargetPOI
        {
            get
            {
                // The first side target is the POI whose occupants are attacked. It is null when
                // absent or not a building.
                return sideTargets.Count > 0 ? sideTargets[0] as ActorBuilding : null;
            }
        }

        private ActorHuman FollowTarget
        {
            get
            {
                // The optional second side target is an ally whose attack target this soldier
                // copies. SeekTarget removes it once that ally is unhealthy.
                return sideTargets.Count > 1 ? sideTargets[1] as ActorHuman : null;
            }
        }

        private AIBehaviourAttackTargetMelee FollowTargetBehaviour
        {
            get
            {
                return FollowTarget == null ? null : FollowTarget.GetCurrentBehaviour<AIBehaviourAttackTargetMelee>(false);
            }
        }

        private Vector3 MovementTarget
        {
            get
            {
                // The else branch needs AttackTarget set. Update returns before IsCloseEnough when
                // it is null, so that holds on that path.
                if (FollowTarget)
                {
                    return FollowTarget.transform.position;
                }
                else
                {
                    return AttackTarget.transform.position;   
                }
            }
        }
        
        public AIBehaviourAttackTargetMelee()
        {
            AddPart(new Part_Melee());
        }

        protected override bool OnFire()
        {
            actorContainer = Soldier.ActorContaining;

            if (actorContainer)
            {
                // The slot is read before leaving and reserved right after, so the soldier's place
                // stays held for EnterToSlot.
                slot = actorContainer.Holder.GetActorsSlot(Soldier);
                actorContainer.Holder.ActorLeave(Soldier);
                slot.Reserve(Soldier);
            }

            Events.Actors.Equipment.OnWeaponEquip.Invoke(Soldier, ActorSideDataWeapon.runningHolder);
            return base.OnFire();
        }

        protected override void OnDispose()
        {
            base.OnDispose();
            EnterToSlot();
        }

        private void EnterToSlot()
        {
            // Only healthy main-player soldiers are restored. In every other case the slot and
            // container references are kept rather than cleared.
            if (Soldier.IsHealthy() && Soldier.Owner == GameConsts.PLAYER_MAIN_ID)
            {
                Events.Actors.Equipment.OnWeaponEquip.Invoke(Soldier, ActorSideDataWeapon.standingHolder);

                if (actorContainer && slot)
                {
                    actorContainer.Holder.ActorEnter(Soldier, slot);
                }

                slot = null;
                actorContainer = null;
            }
        }

        private void MakeWillAttackNext(bool state)
        {
            _isAttackingNext = state;
            if (state)
            {
                // Taking the turn re-randomizes the attack delay of part 0, the only part this
                // behaviour adds.
                GetPart<Part_Melee>(0).RandomizeAttackDelay();
            }
        }

        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            if (AttackTarget)
            {
                // Actors are saved by Index and resolved on load through FindActorOfAnyOwner,
                // whatever their owner.
                container["AttackTarget"] = AttackTarget.Index.ToString();
            }
            if (actorContainer != null)
            {
                container["Container"] = actorContainer.Index.ToString();                
            }
            if (slot != null)
            {
                container["Slot"] = SerializationHelperFH.SerializeHolderSlot(slot);
            }
        }

        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);

            if (container.TryGetValue("AttackTarget", out string value))
            {
                AttackTarget = SerializationHelperFH.FindActorOfAnyOwner(int.Parse(value)) as ActorHuman;
            }
            if (container.TryGetValue("Container", out value))
            {
                actorContainer = SerializationHelperFH.FindActorOfAnyOwner(int.Parse(value));
            }
            if (container.TryGetValue("Slot", out value))
            {
                slot = SerializationHelperFH.DeserializeHolderSlot(value);
            }
            // Applying saved data immediately re-enters a healthy main-player soldier into the
            // restored slot with the standing weapon.
            EnterToSlot();
        }

        private class Part_Melee : Part_Combat<AIBehaviourAttackTargetMelee>
        {
            protected override string AttackAnimationName { get { return "Melee"; } }
            protected override string AttackLoopAnimationName { get { return null; } }
            protected override string ReloadAnimationName { get { return null; } }
            protected override string WeaponSlotToUse { get { return "melee_weapon"; } }
            protected override bool InvokeWeaponShot { get { return false; } }
            protected override bool useCustomAnimationOnSuccesfulHit { get { return true; } }
            protected override string WeaponSlot { get { return ActorSideDataWeapon.standingHolder; } }
            protected override bool SimpleLookAtTarget { get { return true; } }
            private const string SeedAnimation = "Seed2";
            private const string AttackLethalAnimation = "MeleeFinisher";
            private const string TargetStruckAnimation = "MeleeDefense";
            private const string TargetStruckLethalAnimation = "MeleeStruck";
            /// <summary>
            /// Animator hashes shared by all instances and computed lazily in the first Fire. A
            /// SeedHash of 0 means they have not been filled yet.
            /// </summary>
            private static int SeedHash = 0;
            private static int AttackLethalHash = 0;
            private static int TargetStruckHash = 0;
            private static int TargetStruckLethalHash = 0;

            /// <summary>
            /// Random.Range with ints excludes the upper bound, so the seed is 0 or 1.
            /// </summary>
            private const int SeedRandCount = 2;

            private static string[] blockingAnimationNames = new string[] 
            {
                "Strike1",
                "Strike2",
                "Strike3",
                "Finisher1",
                "Finisher2",
            };
            /// <summary>
            /// Built lazily in Fire, and rebuilt if its length no longer matches the name list.
            /// </summary>
            private static int[] blockingAnimationHashes;
            private bool IsAnimationBlocking()
            {
                // Checks the current state of animator layer 0. While a strike or finisher plays,
                // defenders cannot finish and rebels do not move.
                foreach (int id in blockingAnimationHashes)
                {
                    if (Behaviour.Soldier.Animator.GetCurrentAnimatorStateInfo(0).shortNameHash == id)
                    { 
                        return true;
                    }
                }
				
				return false;
            }

            public override void Fire()
            {
                base.Fire();

                if (blockingAnimationHashes == null || blockingAnimationHashes.Length != blockingAnimationNames.Length)
                {
                    blockingAnimationHashes = new int[blockingAnimationNames.Length];
                    for (int i = 0; i < blockingAnimationHashes.Length; i++)
                    {
                        blockingAnimationHashes[i] = Animator.StringToHash(blockingAnimationNames[i]);
                    }
                }
                if (SeedHash == 0)
                {
                    SeedHash = Animator.StringToHash(SeedAnimation);
                    AttackLethalHash = Animator.StringToHash(AttackLethalAnimation);
                    TargetStruckHash = Animator.StringToHash(TargetStruckAnimation);
                    TargetStruckLethalHash = Animator.StringToHash(TargetStruckLethalAnimation);
                }

                // This uses the base class's loop animation name, not this part's override, which
                // returns null.
                Behaviour.Soldier.Animator.SetBool(base.AttackLoopAnimationName, false);

                InitializeCombatData();
                // The rebel side opens the duel, and the other side waits until the turn is handed
                // to it.
                Behaviour._isAttackingNext = Behaviour.Soldier.Owner == GameConsts.PLAYER_REBEL_ID;

                if (Behaviour.TargetPOI)
                {
                    Behaviour.Soldier.MoveTo(Behaviour.TargetPOI.transform.position, 5f);
                }
            }

            public override bool IsFinished()
            {
                if (Behaviour.Soldier == null)
                {
                    return true;
                }

                // Keeps a defender's behaviour alive until its strike or finisher animation is
                // done.
                if (Behaviour.Soldier.Owner == GameConsts.PLAYER_MAIN_ID && IsAnimationBlocking())
                {
                    return false;
                }

                if (Behaviour.Soldier.Owner == GameConsts.PLAYER_REBEL_ID)
                {
                    // A rebel finishes when it has no target and the POI holds no healthy actors.
                    // TargetPOI must be set for this check.
                    return Behaviour.AttackTarget == null && Behaviour.TargetPOI.Holder.HealthyActorsInsideCount == 0;
                }
                else
                {
                    // A defender without a target keeps running, and it finishes only once its
                    // target is no longer healthy.
                    if (Behaviour.AttackTarget == null)
                    {
                        return false;
                    }

                    return Behaviour.AttackTarget.IsHealthy() == false;
                }
            }

            public override void RareUpdate()
            {

            }

            public override void Update()
            {
                // Target seeking comes first, so a rebel whose target fell can pick up a new one
                // in the same tick.
                SeekTarget();
                
                if (Behaviour.AttackTarget == null)
                {
                    return;
                }

                if (IsCloseEnough() == false)
                {
                    MoveToTargetTick();
                    return;
                }

                FightOpponentTick();
            }

            private bool IsCloseEnough()
            {
                float flatSqrDistance = Behaviour.Soldier.transform.position.FlatSqrDistanceTo(Behaviour.MovementTarget);
                if (Behaviour.Soldier.Owner == GameConsts.PLAYER_MAIN_ID)
                {
                    // Squared threshold 6.25. Example: at a squared distance of 6.3, a defender
                    // counts as close (6.2), but a rebel does not.
                    flatSqrDistance -= 0.1f;
                }
                return flatSqrDistance <= 2.5f * 2.5f;
            }

            private void SeekTarget()
            {
                // Defender only switches target by force when paired
                if (Behaviour.Soldier.Owner == GameConsts.PLAYER_MAIN_ID)
                {
                    return;
                }

                // While the followed ally is healthy, its attack target is copied and nothing else
                // is sought. Once it is down, it is removed as the second side target and own
                // targeting takes over.
                if (Behaviour.FollowTarget != null)
                {
                    if (Behaviour.FollowTarget.IsHealthy())
                    {
                        if (Behaviour.FollowTargetBehaviour != null && Behaviour.AttackTarget != Behaviour.FollowTargetBehaviour.AttackTarget)
                        {
                            Behaviour.AttackTarget = Behaviour.FollowTargetBehaviour.AttackTarget;
                        }
                        return;
                    }
                    else
                    {
                        Behaviour.sideTargets.RemoveAt(1);
                    }
                }

                if (Behaviour.AttackTarget && Behaviour.AttackTarget.IsHealthy())
                {
                    return;
                }

                // Picks the occupant of the POI holder closest to this soldier.
                Behaviour.AttackTarget = Behaviour.TargetPOI.Holder.GetClosestActorInside(Behaviour.Soldier.transform.position);
            }

            private void MoveToTargetTick()
            {
                // Movement waits out a strike animation. Defenders never walk here, because the
                // attacker comes to them.
                if (IsAnimationBlocking())
                {
                    return;
                }

                if (Behaviour.Soldier.Owner == GameConsts.PLAYER_MAIN_ID)
                {
                    return;
                }

                if (Behaviour.Soldier.Movement.MovementPaused)
                {
                    Behaviour.Soldier.Movement.ResumeMoving();
                }

                // A new path is requested only when the nav agent has none, so an existing route
                // is not reset every tick.
                if ((Behaviour.Soldier.Movement as NavAgentNative).NavAgent.hasPath == false)
                {
                    Behaviour.Soldier.MoveTo(Behaviour.MovementTarget, 5f);
                }
            }

            private void FightOpponentTick()
            {
                if (Behaviour.Soldier.IsHealthy() == false)
                {
                    return;
                }

                // Stops the soldier once in range, so the duel happens in place.
                if (Behaviour.Soldier.Movement.MovementPaused == false)
                {
                    Behaviour.Soldier.Movement.PauseMoving();
                }

                // Followers stop beside the fight but do not strike, and the actor they follow
                // does the fighting.
                if (Behaviour.FollowTarget)
                {
                    return;
                }

                LookAtTarget();

                // Pairing: the target's behaviours are disposed until it is idle, and a melee
                // behaviour aimed back at this rebel is created for it. The target gets the first
                // turn.
                if (Behaviour.Soldier.Owner == GameConsts.PLAYER_REBEL_ID && Behaviour.AttackTarget.HasBehaviourOfType(BehaviourType.AttackTargetMelee) == false)
                {
                    while (Behaviour.AttackTarget.IsIdle == false)
                    {
                        Behaviour.AttackTarget.ClearAndDisposeBehaviour();
                    }

                    var pair_Behaviour
                        = (Base.PlayersManager.GetPlayerAgent(Behaviour.AttackTarget.Owner) as PlayerGameAgent).Orders.
                            CreateBehaviour(BehaviourType.AttackTargetMelee, Behaviour.AttackTarget, null, null, null, new AIBehaviour.BehaviourParam()) as AIBehaviourAttackTargetMelee;
                    pair_Behaviour.AttackTarget = Behaviour.Soldier;
                    pair_Behaviour._isAttackingNext = true;
                    Behaviour._isAttackingNext = false;
                }

                if (Behaviour._isAttackingNext == false)
                {
                    return;
                }

                // A false result means no attack landed this tick, so no hit reaction is played.
                bool attackHappened = AttackTick();
                if (attackHappened == false)
                {
                    return;
                }

                if (StruckThisFrame)
                {
                    // Both animators get the same seed, so the chosen finisher and struck variants
                    // match each other.
                    int seedValue = Random.Range(0, SeedRandCount);
                    Behaviour.Soldier.Animator.SetInteger(SeedHash, seedValue);
                    Behaviour.AttackTarget.Animator.SetInteger(SeedHash, seedValue);
                    Behaviour.Soldier.Animator.SetTrigger(AttackLethalHash);
                    Behaviour.AttackTarget.Animator.SetTrigger(TargetStruckLethalHash);
                }
                else
                {
                    Behaviour.AttackTarget.Animator.SetTrigger(TargetStruckHash);
                    // A non-lethal hit passes the turn, but only when the target is itself in a
                    // melee behaviour.
                    if (Behaviour.AttackTarget.CurrentBehaviour is AIBehaviourAttackTargetMelee targetBehaviour)
                    {
                        Behaviour.MakeWillAttackNext(false);
                        targetBehaviour.MakeWillAttackNext(true);
                    }
                }
            }

        }

    }
}
