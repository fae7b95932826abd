/*
 * Drives a soldier's side of a fight: it aims at a target, fires on a randomized timer, uses up
 * and reloads a magazine, and asks the enemy player's controller whether each shot hits. After a
 * weapon-specific delay, a hit may raise the target's combat power and applies a wound. The nested
 * part reads weapon stats in InitializeCombatData, which AttackTick expects to have run first.
 * AttackTick runs each frame, calling Strike and then Damage, which share _attackHits and
 * _damageDelay. Miss streaks build GraceStacks on the behaviour, and animator calls are copied to
 * a machine gun station's reloader.
 */
using Base;
using static Base.GameData;
using UnityEngine;
using FMODUnity;

namespace FieldHospital
{
    public abstract class AIBehaviourCombatBase : AIBehaviour
    {
        private ActorHuman _attackTarget;

        /// <summary>
        /// The first entry of actors, cast with as, so this is null when there are no actors or the
        /// first one is not an ActorHuman.
        /// </summary>
        protected ActorHuman Soldier
        {
            get
            {
                if(actors.Count > 0)
                {
                    return actors[0] as ActorHuman;
                }
                return null;
            }
        }
        protected ActorHuman AttackTarget
        {
            get
            {
                return _attackTarget;
            }
            set
            {
                // Any assignment, even of the same target, clears the miss streak, so grace stacks
                // count per target assignment.
                _attackTarget = value;
                GraceStacks = 0;
            }
        }
        /// <summary>
        /// Subclasses override the virtual properties below to choose the weapon slot, the
        /// animation names and how hits are shown.
        /// </summary>
        protected abstract class Part_Combat<T> : Part<T> where T : AIBehaviourCombatBase
        {
            protected string weapon;

            protected float attackDelay, reloadingDelay, attackRange, attackRangeSqared;
            protected int magSize, shotCost;

            /// <summary>
            /// Counts down to the next shot; it is refilled with a randomized attack delay, or with
            /// reloadingDelay after a reload.
            /// </summary>
            protected float remainingDelay;

            /// <summary>
            /// Grows by shotCost on each shot; once it reaches magSize, the next due shot is
            /// replaced by a reload.
            /// </summary>
            protected float shotsFired;

            protected float lineOffset;
            protected int attackAnimationHash, attackAnimationLoopHash, attackReloadingHash;

            private bool animationsInitialized;
            private bool useLoopAnimation = true, useReloadAnimation = true, usingWeapon;

            /// <summary>
            /// Carries the hit result from Strike to Damage. _damageDelay uses -2 to mean no damage
            /// is pending, and any value of -1 or more is counting down.
            /// </summary>
            private bool _attackHits;
            private float _damageDelay;
            private bool _hadTargetLastFrame;

            /// <summary>
            /// True only on the frame in which a strike hit.
            /// </summary>
            protected bool StruckThisFrame;

            private int[] woundWeights;

            protected virtual string WeaponSlotToUse
            {
                get { return "main_weapon"; }
            }
            protected virtual string AttackAnimationName
            {
                get
                {
                    return "Shooting";
                }
            }
            protected virtual string AttackLoopAnimationName
            {
                get
                {
                    return "ShootingLoop";
                }
            }
            protected virtual string ReloadAnimationName
            {
                get
                {
                    return "Reloading";
                }
            }

            /// <summary>
            /// When true, a hit skips the default attack trigger so the subclass can play its own.
            /// </summary>
            protected virtual bool useCustomAnimationOnSuccesfulHit
            {
                get
                {
                    return false;
                }
            }
            protected virtual bool InvokeWeaponShot
            {
                get { return true; }
            }
            protected virtual string WeaponSlot
            {
                get { return ActorSideDataWeapon.shootingHolder; }
            }
            protected virtual bool SimpleLookAtTarget
            {
                get { return false; }
            }

            /// <summary>
            /// A soldier sitting in a gunner or reloader slot uses the machine gun; otherwise the
            /// weapon comes from the unit table by job and WeaponSlotToUse. Calling this again
            /// refreshes the stats for the current weapon.
            /// </summary>
            protected void InitializeCombatData()
            {
                HolderSlot slot = null;
                weapon = null;
                if(Behaviour.Soldier.ActorContaining != null)
                {
                    // slot stays null when the soldier is not inside another actor.
                    slot = Behaviour.Soldier.ActorContaining.Holder.GetActorsSlot(Behaviour.Soldier);
                }
                if (slot)
                {
                    if (slot.SlotContents == "gunner" || slot.SlotContents == "reloader")
                    {
                        weapon = "machine_gun";
                    }
                }
                if(string.IsNullOrEmpty(weapon))
                {
                    weapon = Units[Behaviour.Soldier.Job][WeaponSlotToUse];
                }
                attackDelay = Weapons[weapon].attack_delay_float;
                reloadingDelay = Weapons[weapon].reloading_delay_float;
                attackRange = Weapons[weapon].range_float;
                magSize = Weapons[weapon].mag_size_int;
                shotCost = Weapons[weapon].shot_cost_int;
                RandomizeAttackDelay();

                // Cancels any damage still pending from an earlier setup.
                _damageDelay = -2;

                if (slot)
                {
                    // Example: a range of 100 with slot_range_bonus 20 becomes 100 * 1.2 = 120, so
                    // attackRangeSqared is 14400.
                    attackRange *= 1 + Base.GameConsts.Int("slot_range_bonus") * 0.01f;
                }

                attackRangeSqared = attackRange * attackRange;

                string[] woundWeightsRaw = Weapons[weapon].wound_distribution_cell;
                // The array is reused when its length matches and is reallocated only when the
                // weapon's distribution length changes.
                if (woundWeights == null || woundWeights.Length != woundWeightsRaw.Length)
                {
                    woundWeights = new int[woundWeightsRaw.Length];
                }
                for(int i = 0; i < woundWeights.Length; i++)
                {
                    // An entry that does not parse becomes 0, because TryParse writes 0 on
                    // failure.
                    int.TryParse(woundWeightsRaw[i], out int result);
                    woundWeights[i] = result;
                }

                // The names come from overridden properties and do not change, so the hashes are
                // computed once per part.
                if(animationsInitialized)
                {
                    return;
                }

                animationsInitialized = true;
                attackAnimationHash = Animator.StringToHash(AttackAnimationName);
                if(!string.IsNullOrEmpty(AttackLoopAnimationName))
                {
                    attackAnimationLoopHash = Animator.StringToHash(AttackLoopAnimationName);
                    useLoopAnimation = true;
                }
                else
                {
                    useLoopAnimation = false;
                }
                if(!string.IsNullOrEmpty(ReloadAnimationName))
                {
                    attackReloadingHash = Animator.StringToHash(ReloadAnimationName);
                    useReloadAnimation = true;
                }
                else
                {
                    useReloadAnimation = false;
                }
            }

            /// <summary>
            /// Returns true only on frames when a shot was fired. Strike runs before Damage, so a
            /// damage delay shorter than one frame resolves on the same frame as the shot.
            /// </summary>
            protected bool AttackTick()
            {
                StruckThisFrame = false;
                if (Behaviour.AttackTarget != null)
                {
                    LookAtTarget();
                }

                bool didAttack = AttackTick_Strike();
                AttackTick_Damage();
                return didAttack;
            }

            private bool AttackTick_Strike()
            {
                // With no target, or with the target out of sight, the countdown is not advanced,
                // so the shot timer pauses rather than running down.
                if (Behaviour.AttackTarget == null || !Behaviour.Soldier.LineOfSight.IsInSight(Behaviour.AttackTarget.transform.position))
                {
                    if (useLoopAnimation)
                    {
                        Behaviour.SetAnimatorBool(attackAnimationLoopHash, false);
                    }
                    _hadTargetLastFrame = false;
                    return false;
                }

                // The weapon-equip event is raised once per engagement; Dispose clears the flag.
                if (!usingWeapon)
                {
                    Events.Actors.Equipment.OnWeaponEquip.Invoke(Behaviour.Soldier, WeaponSlot);
                    usingWeapon = true;
                }

                if (useLoopAnimation)
                {
                    Behaviour.SetAnimatorBool(attackAnimationLoopHash, true);
                }

                // Example: an attackDelay of 1.0 gives a wait of 0.8 to 1.2 s, reduced by
                // deltaTime each frame until it drops to 0 or below.
                if ((remainingDelay -= Time.deltaTime) > 0)
                {
                    return false;
                }
                RandomizeAttackDelay();

                // A magSize of 0 means no magazine. Example: magSize 5 and shotCost 2 give shots
                // at 0, 2 and 4, which reach 6; the next due tick reloads instead of firing.
                if (magSize > 0)
                {
                    if (shotsFired < magSize)
                    {
                        shotsFired += shotCost;
                    }
                    else
                    {
                        if (useReloadAnimation && Behaviour.Soldier.IsVisible())
                        {
                            Behaviour.SetAnimatorTrigger(attackReloadingHash);
                        }
                        shotsFired = 0;
                        // Overrides the randomized delay set just above, so the next shot waits
                        // for the full reload.
                        remainingDelay = reloadingDelay;

                        Events.Actors.Equipment.OnWeaponReload.Invoke(Behaviour.Soldier);

                        return false;
                    }
                }

                if(InvokeWeaponShot)
                {
                    Events.Actors.Equipment.OnWeaponShot.Invoke(Behaviour.Soldier, Behaviour.AttackTarget.transform);
                }
                // Schedules damage; AttackTick_Damage applies it once this delay runs out.
                _damageDelay = Weapons[weapon].damage_delay_float;
                _hadTargetLastFrame = true;

                // Whether the shot hits is decided by the controller of player agent 1, cast to
                // PlayerEnemy.
                _attackHits = StruckThisFrame = ((PlayersManager.GetPlayerAgent(1) as PlayerEnemy).EnemyController.TryStrikeAt(Behaviour.Soldier, Behaviour.AttackTarget));

                // Misses add a stack only when the behaviour allows grace stacks; any hit, or a
                // miss with GraceStacksMax of 0, resets the count to zero.
                if (!_attackHits && Behaviour.GraceStacksMax > 0)
                {
                    Behaviour.GraceStacks++;
                }
                else
                {
                    Behaviour.GraceStacks = 0;
                }

                if (!_attackHits || !useCustomAnimationOnSuccesfulHit)
                {
                    if (Behaviour.Soldier.IsVisible() || Behaviour.AttackTarget.IsVisible())
                    {
                        Behaviour.SetAnimatorTrigger(attackAnimationHash);
                    }
                }

                string shootClip;
                if (_attackHits)
                {
                    // The sound depends on whether the shot hit and on whether the shooter's owner
                    // is 0 or another side.
                    shootClip = (Behaviour.Soldier.Owner == 0) ? Weapons[weapon].sound_entente : Weapons[weapon].sound_germans;
                }
                else
                {
                    shootClip = (Behaviour.Soldier.Owner == 0) ? Weapons[weapon].sound_miss_entente : Weapons[weapon].sound_miss_germans;
                    Behaviour.SetAnimatorTrigger(attackAnimationHash);
                }

                // A weapon with no clip for this case plays no sound.
                if (!string.IsNullOrEmpty(shootClip))
                {
                    RuntimeManager.PlayOneShot(shootClip, Behaviour.Soldier.transform.position);
                }

                return true;
            }

            /// <summary>
            /// Does nothing while the -2 sentinel is set. When the countdown expires, it resets the
            /// sentinel and acts only if the shot hit, clearing _attackHits so the hit is used
            /// once.
            /// </summary>
            private void AttackTick_Damage()
            {
                if(_damageDelay < -1)
                {
                    return;
                }

                _damageDelay -= Time.deltaTime;
                if(_damageDelay > 0)
                {
                    return;
                }

                _damageDelay = -2;

                if(!_attackHits)
                {
                    return;
                }
                _attackHits = false;

                if (Behaviour.AttackTarget.Owner == 0)
                {
                    var player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                    // Only owner-0 targets can gain combat power. The stored parameter is scaled
                    // by the player's combatPowerModifier and divided by STAT_RESOLUTION.
                    int targetPower = (int)(Behaviour.AttackTarget.GetParam("CombatPower") * player.Metadata["combatPowerModifier"] / Actor.STAT_RESOLUTION);
                    // Random.Range(0, 100) returns an int from 0 to 99, so an upgrade_chance_int
                    // of 25 gives a 25% chance of a +1 while the power is below the cap.
                    if (Behaviour.AttackTarget.Owner == 0 && (targetPower < Etc.combat_power.upgrade_max_int && Random.Range(0, 100) < Etc.combat_power.upgrade_chance_int))
                    {
                        Behaviour.AttackTarget.SetParamModifier("CombatPower", targetPower + 1);
                    }
                }

                // The wound roll is applied to every target that is hit, whatever its owner.
                WoundUtility.TryApplyWound(Behaviour.AttackTarget, woundWeights);
            }

            public void RandomizeAttackDelay()
            {
                // Gives a uniform spread of 0.2 s either side; for example, 1.5 gives 1.3 to 1.7.
                remainingDelay = Random.Range(attackDelay - 0.2f, attackDelay + 0.2f);
            }

            protected void LookAtTarget()
            {
                if (SimpleLookAtTarget)
                {
                    var offsetToTarget = Behaviour.AttackTarget.transform.position - Behaviour.Soldier.transform.position;
                    offsetToTarget = offsetToTarget.normalized;
                    // Atan2(x, z) gives the heading about the Y axis, with 0 pointing along +Z.
                    // Pitch and roll are set to zero.
                    Behaviour.Soldier.transform.eulerAngles = new Vector3(0, Mathf.Rad2Deg * Mathf.Atan2(offsetToTarget.x, offsetToTarget.z), 0);
                    return;
                }

                var sideData = Behaviour.Soldier.GetSideData<ActorSideDataWeapon>();
                // Without weapon side data, the soldier is not turned at all.
                if (!sideData)
                {
                    return;
                }

                sideData.ActorLookAt(Behaviour.AttackTarget.transform);
            }

            public override void Dispose()
            {
                base.Dispose();

                // The soldier can be null when the behaviour has no actors left, so cleanup stops
                // there.
                if(Behaviour.Soldier == null)
                {
                    return;
                }

                ActorSideDataWeapon sideData = Behaviour.Soldier.GetSideData<ActorSideDataWeapon>();
                if (sideData)
                {
                    sideData.ActorLookAt(null);
                }
                if (useLoopAnimation)
                {
                    Behaviour.SetAnimatorBool(attackAnimationLoopHash, false);
                    // Puts the weapon back in the standing holder and clears usingWeapon, so the
                    // next engagement raises the equip event again.
                    Events.Actors.Equipment.OnWeaponEquip.Invoke(Behaviour.Soldier, ActorSideDataWeapon.standingHolder);
                    usingWeapon = false;
                }
                if (useReloadAnimation)
                {
                    Behaviour.SetAnimatorBool(attackReloadingHash, false);
                }
            }
        }

        /// <summary>
        /// Subclasses return a positive value to turn on miss counting; 0 turns it off.
        /// </summary>
        public virtual int GraceStacksMax { get { return 0; } }
        public int GraceStacks { get; private set; }

        protected override bool OnFire()
        {
            return true;
        }
        protected override void OnDispose()
        {
            // Goes through the setter, so GraceStacks is also reset to zero.
            AttackTarget = null;
        }

        /// <summary>
        /// Expects the soldier to have ActorSideDataWeapon, because sideData is used without a null
        /// check. On a manned machine gun, the reloader gets the same trigger so both crew members
        /// animate together.
        /// </summary>
        protected void SetAnimatorTrigger(int animationHash)
        {
            Soldier.Animator.SetTrigger(animationHash);

            var sideData = Soldier.GetSideData<ActorSideDataWeapon>();
            if (sideData.IsMachineGun && (sideData.Weapon as MachineGunStation).Reloader != null)
            {
                (sideData.Weapon as MachineGunStation).Reloader.Animator.SetTrigger(animationHash);
            }
        }

        /// <summary>
        /// Mirrors SetAnimatorTrigger for bool parameters, copying the value to a machine gun
        /// reloader when there is one.
        /// </summary>
        protected void SetAnimatorBool(int animationHash, bool value)
        {
            Soldier.Animator.SetBool(animationHash, value);

            var sideData = Soldier.GetSideData<ActorSideDataWeapon>();
            if (sideData.IsMachineGun && (sideData.Weapon as MachineGunStation).Reloader != null)
            {
                (sideData.Weapon as MachineGunStation).Reloader.Animator.SetBool(animationHash, value);
            }
        }
    }
}
