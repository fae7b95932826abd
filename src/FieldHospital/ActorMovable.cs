/*
 * Gives moving actors their navigation, animation, job and inventory behaviour, and adds a small
 * cache that saves and restores an animator's parameters. ActorMovable wraps an INavAgent chosen
 * in GetPhysicalSize and forwards movement calls to it. Update advances the agent each frame and
 * then feeds its speed to the animator. AssignJob resolves a tiered unit id and derives Tier, and
 * the Units row for Job then backs the icon, the parameters and the movement animation type. Rare
 * updates add mud while it rains, and two actors can be linked so that one side's energy stat
 * follows the other's.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Base;
using static Base.GameData;
using UnityEngine.Serialization;

namespace FieldHospital
{
    /// <summary>
    /// Snapshot of one animator's layer-0 state and of the parameters listed in the human's
    /// animatorParams. The snapshot can be zeroed or written back to an animator.
    /// </summary>
    internal class CachedAnimatorData
    {
        /// <summary>
        /// Short name hash of the layer-0 state at the last FetchData; SetData can play it again.
        /// </summary>
        public int currentState;

        public Param[] parameters;

        public void FetchData(ActorHuman human, Animator animator)
        {
            if (parameters == null)
            {
                // The array is sized on the first call only; later calls reuse the same length.
                parameters = new Param[human.animatorParams.Length];
            }

            currentState = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            for (int i = 0; i < parameters.Length; i++)
            {
                parameters[i].Fill(human.animatorParams[i], animator);
            }
        }

        public void ResetData()
        {
            if (parameters == null)
            {
                return;
            }

            for (int i = 0; i < parameters.Length; i++)
            {
                // A hash of -1 ends the list, so this entry and every one after it are skipped.
                // SetData stops at the same marker.
                if (parameters[i].hash == -1)
                {
                    break;
                }

                switch (parameters[i].type)
                {
                    case AnimatorControllerParameterType.Float:
                    {
                        parameters[i].floatValue = 0f;
                        break;
                    }

                    case AnimatorControllerParameterType.Int:
                    {
                        parameters[i].intValue = 0;
                        break;
                    }

                    case AnimatorControllerParameterType.Bool:
                    case AnimatorControllerParameterType.Trigger:
                    {
                        parameters[i].boolValue = false;
                        break;
                    }
                }
            }
        }

        public void SetData(Animator animator, bool playCurrentState = true)
        {
            if (parameters == null)
            {
                return;
            }

            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].hash == -1)
                {
                    break;
                }

                int hash = parameters[i].hash;
                switch (parameters[i].type)
                {
                    case AnimatorControllerParameterType.Float:
                    {
                        animator.SetFloat(hash, parameters[i].floatValue);
                        break;
                    }

                    case AnimatorControllerParameterType.Int:
                    {
                        animator.SetInteger(hash, parameters[i].intValue);
                        break;
                    }

                    case AnimatorControllerParameterType.Bool:
                    {
                        animator.SetBool(hash, parameters[i].boolValue);
                        break;
                    }

                    case AnimatorControllerParameterType.Trigger:
                    {
                        // A trigger fires only if it was set when fetched; an unset trigger is
                        // left alone rather than reset.
                        if (parameters[i].boolValue)
                        {
                            animator.SetTrigger(hash);
                        }

                        break;
                    }
                }
            }

            if (playCurrentState)
            {
                animator.Play(currentState);
            }
        }

        public struct Param
        {
            public int hash;
            public AnimatorControllerParameterType type;

            public int intValue;
            public float floatValue;
            public bool boolValue;

            /// <summary>
            /// Copies hash and type, reads the one value that matches the type and zeroes the other
            /// two. Triggers are read as bools, and any other type gets all zeros.
            /// </summary>
            public void Fill(Actor.AnimatorParams source, Animator animator)
            {
                hash = source.hash;
                type = source.type;

                switch (type)
                {
                    case AnimatorControllerParameterType.Float:
                    {
                        floatValue = animator.GetFloat(hash);
                        intValue = 0;
                        boolValue = false;
                        break;
                    }

                    case AnimatorControllerParameterType.Int:
                    {
                        intValue = animator.GetInteger(hash);
                        boolValue = false;
                        floatValue = 0f;
                        break;
                    }

                    case AnimatorControllerParameterType.Bool:
                    case AnimatorControllerParameterType.Trigger:
                    {
                        boolValue = animator.GetBool(hash);
                        intValue = 0;
                        floatValue = 0f;
                        break;
                    }

                    default:
                    {
                        intValue = 0;
                        floatValue = 0f;
                        boolValue = false;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Base for actors that move through an INavAgent, carry a job from the Units data, hold an
    /// item inventory and can share energy with a linked actor.
    /// </summary>
    public abstract class ActorMovable : Actor
    {
        private Vector3 _prevPos;
        private float _prevRot;
        private Vector3 _moveDestination;
        private float _stoppingTimer;
        protected float _lastAngularSpeed;
        protected UnitDirt unitDirt;
        protected int mudSeconds;
        protected int _terrainLayer;
        protected int _actorLayer;

        /// <summary>
        /// Maps item name to carried amount. Amounts are doubles, so they can be fractional.
        /// </summary>
        Dictionary<string, double> _inventory = new Dictionary<string, double>();
        protected abstract bool ShouldGetMudThisSecond { get; }

        protected const float SpeedToAnimationValue = 0.2777778f;

        protected static int _animatorSpeedHash = Animator.StringToHash("Speed");
        protected static int _animatorMovementSpeedHash = Animator.StringToHash("MovementSpeed");

        protected static int _sittingAnimationHash = Animator.StringToHash("Sitting");
        protected static int _lyingAnimationHash = Animator.StringToHash("Lying");
        protected static int _offsetAnimationHash = Animator.StringToHash("Offset");
        protected static int _trenchJumpAnimationHash = Animator.StringToHash("Jumping");
        protected static int _trenchLandAnimationHash = Animator.StringToHash("Landing");
        protected static int _movementTypeAnimatorHash = Animator.StringToHash("MovementType");
        protected INavAgent navAgent;
        protected float _fullSpeedAccelerationDistance;

        public abstract bool CanMove();
        public string Job { get; private set; }
        public string JobNoTier { get; private set; }
        public virtual bool AnimateMovement => true;

        public INavAgent Movement => this.navAgent;
        public float CurrentSpeed => navAgent.CurrentSpeed;
        public float MaxSpeed => navAgent.MaxSpeed;
        public bool MovementToggled => navAgent.MovementToggled;
        public float SplineProgress => navAgent.SplineProgress;
        public float SplineLerp => navAgent.SplineLerp;
        public bool MovingBySpline => navAgent.MovingBySpline;
        public string CurrentSplineName => navAgent.CurrentSplineName;
        public float CurrentSplineSpeed => navAgent.CurrentSplineSpeed;
        public float CurrentSplineTarget => navAgent.CurrentSplineTarget;
        /// <summary>
        /// When AllowWideSplineXOffset is false, any value written here is replaced by 0.
        /// </summary>
        public float MovingOffsetX
        {
            get => navAgent.MovingOffsetX;
            set
            {
                if (!AllowWideSplineXOffset)
                {
                    navAgent.MovingOffsetX = 0;
                }
                else
                {
                    navAgent.MovingOffsetX = value;
                }

            }
        }

        /// <summary>
        /// 0, 1 or 2, set in AssignJob from a _t2 or _t3 suffix of Job.
        /// </summary>
        public int Tier
        {
            get; private set;
        }

        /// <summary>
        /// Set by LinkEnergyTo. Energy (stats entry 1) is kept in step between this actor and the
        /// linked one.
        /// </summary>
        public ActorMovable LinkedEnergyActor { get; private set; }
        public bool LinkedEnergyActorInherits { get; private set; }

        private bool _isOnOffLink;

        public override Sprite IconSprite
        {
            get
            {
                // No icon is shown until a job is assigned.
                if (string.IsNullOrEmpty(Job)) return null;
                else return IconContainer.FindIcon(Base.GameData.Units[Job].icon);
            }
        }
        public override Color IconTint
        {
            get
            {
                // Dead actors get a fixed grey tint.
                if (Health <= 0)
                    return new Color(0.28f, 0.28f, 0.28f);
                return base.IconTint;
            }
        }

        protected override float DefaultIconOffset => 3f;

        /// <summary>
        /// These read the Units row for the current Job, so they rely on AssignJob having run.
        /// </summary>
        override protected string[] ParamNamesCell => Base.GameData.Units[Job].parameters_cell;

        override protected string[] ParamValuesCell => Base.GameData.Units[Job].parameter_values_cell;

        override protected DataRow ActorDataRow => Base.GameData.Units[Job];


        protected virtual bool AllowWideSplineXOffset => true;
        /// <summary>
        /// Makes the idle MovementSpeed get written only once per stretch of non-animated movement;
        /// it is re-armed whenever animated movement runs.
        /// </summary>
        private bool _needSetIdleAnimation;

        protected override void Awake()
        {
            base.Awake();

            // Bit masks built from the named layers, for use in physics queries.
            _terrainLayer = 1 << LayerMask.NameToLayer("Terrain");
            _actorLayer = 1 << LayerMask.NameToLayer("Actor");
            unitDirt = GetComponent<UnitDirt>();
            mudSeconds = 0;

            Events.Gameplay.Map.OnWeatherChanged += OnWeatherChanged;

            _needSetIdleAnimation = true;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Events.Gameplay.Map.OnWeatherChanged -= OnWeatherChanged;
        }

        protected override float GetPhysicalSize()
        {
            // The only assignment of navAgent in this class. An INavAgent component is used if
            // present; otherwise a NavAgentNative is built around the NavMeshAgent, with a last
            // argument of -1 when wide spline offsets are allowed and 0 otherwise.
            navAgent = GetComponent<INavAgent>();
            if (navAgent == null)
                navAgent = new NavAgentNative(transform, GetComponent<NavMeshAgent>(), WALKABLE_NAV_MESH, AllowWideSplineXOffset ? -1 : 0);
            // Size is the agent's diameter, so a radius of 0.4 gives 0.8.
            return navAgent.Radius * 2;
        }

        protected override void Update()
        {
            base.Update();
            // While a save is loading, the agent is not advanced and no animator values are
            // written.
            if(Base.GameSave.LoadPending)
            {
                return;
            }
            navAgent.Update();

            // Animator values are written only for an actor that is controllable or moving along a
            // spline.
            if (Animator == null || Animator.runtimeAnimatorController == null)
                return;
            else if (Controllable || MovingBySpline)
            {
                if (AnimateMovement)
                {
                    SetAnimatorSpeedValue();
                    _needSetIdleAnimation = true;
                }
                else
                {
                    if (_needSetIdleAnimation)
                    {
                        SetAnimatorIdleSpeedValue();
                        _needSetIdleAnimation = false;
                    }
                }
            }
        }

        protected virtual void SetAnimatorSpeedValue()
        {
            float speedLerp = Movement.SpeedAnimationLerp;

            Animator.SetFloat(_animatorSpeedHash, speedLerp);

            // Standing still pins MovementSpeed to 1 instead of passing the speed lerp through.
            if (Mathf.Approximately(CurrentSpeed, 0f))
            {
                Animator.SetFloat(_animatorMovementSpeedHash, 1f);
            }
            else
            {
                Animator.SetFloat(_animatorMovementSpeedHash, speedLerp);
            }
        }

        protected virtual void SetAnimatorIdleSpeedValue()
        {
            Animator.SetFloat(_animatorMovementSpeedHash, 1f);
        }

        public void AssignJob(string job, string affix = "_t1")
        {
            // JobNoTier falls back to the given id when its row has no id_no_tier.
            string noTierJob = Base.GameData.Units[job].id_no_tier;
            JobNoTier = string.IsNullOrEmpty(noTierJob) ? job : noTierJob;

            if (!string.IsNullOrEmpty(affix))
            {
                // Collects the Units matches for id_no_tier equal to job and takes the first one
                // containing the affix. If none contains it, job stays as given. Both lists come
                // from a pool and go back to it below.
                var matches = ObjectPool.GetFromGenericPool<List<KeyValuePair<string, string>>>();
                var vals = ObjectPool.GetFromGenericPool<List<string>>();
                matches.Add(new KeyValuePair<string, string>("id_no_tier", job));
                Base.GameData.Units.GetAllMatches(matches, ref vals);
                for (int i = 0; i < vals.Count; i++)
                {
                    if (vals[i].Contains(affix))
                    {
                        job = vals[i];
                        break;
                    }
                }

                // The civilian counter in player 0's metadata is raised only in this branch, that
                // is, only when an affix is given.
                if (IsJobCompatible(job, "civilian"))
                {
                    (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Metadata["civilianUnitsCount"] += 1;
                }

                ObjectPool.ReturnToGenericPool<List<KeyValuePair<string, string>>>(matches);
                ObjectPool.ReturnToGenericPool<List<string>>(vals);
            }


            Job = job;
            // For example, an id ending in _t3 gives Tier 2, while one ending in _t1 or with no
            // suffix gives 0.
            if (Job.EndsWith("_t2"))
            {
                Tier = 1;
            }
            else if (Job.EndsWith("_t3"))
            {
                Tier = 2;
            }
            else
            {
                Tier = 0;
            }

            // SetMovementType writes to the Animator without its own check, so it is called only
            // when one exists.
            if (Animator)
            {
                SetMovementType();
            }
        }

        protected void SetMovementType()
        {
            // Each job assignment picks a new random Offset between 0 and 1.
            Animator.SetFloat(_offsetAnimationHash, UnityEngine.Random.Range(0f, 1f));
            Animator.SetFloat(_movementTypeAnimatorHash, Base.GameData.Units[Job].move_animation_type_float);
        }

        public override void ResetStats()
        {
            base.ResetStats();

            // Base speed comes from the velocity parameter. The modifier of 1 is still multiplied
            // by the current weather's modifier.
            SetBaseMovementSpeed(GetMaxMovementSpeed());
            SetMovementSpeed(1f);
        }

        protected override void RareUpdate(int count)
        {
            base.RareUpdate(count);

            if (unitDirt != null)
            {
                ApplyMud(count);
            }
        }

        private void ApplyMud(int count)
        {
            if (!ShouldGetMudThisSecond)
            {
                return;
            }
            // No mud builds up while the target rain state is None, even when
            // ShouldGetMudThisSecond is true.
            if (DayTimeController.targetRainState == DayTimeController.RainStates.None)
            {
                return;
            }
            // mudSeconds keeps growing over rainy updates. t = (mudSeconds / 60) / hours, and
            // Mathf.Lerp clamps t to [0, 1], so mud tops out at 0.5. For example, with 2 hours to
            // full mud, 60 accumulated seconds give t = 0.5 and mud 0.25, and 120 or more give
            // 0.5.
            mudSeconds += count;
            var mud = Mathf.Lerp(0f, 0.5f, (mudSeconds / 60f) / GetHoursToFullMud());
            unitDirt.SetDirt(UnitDirt.DirtTypes.Mud, mud);
        }

        public virtual void Warp(Vector3 position)
        {
            navAgent.Warp(position);
        }

        public virtual void LookAt(Vector3 pos)
        {
            transform.LookAt(pos);
        }

        public void StopMoving()
        {
            // Off a spline, the agent simply stops. On a spline, the current spline is issued
            // again with its end at the current progress, starting from the current position at
            // speed 0.
            if(!MovingBySpline)
                navAgent.StopMoving();
            else
            {
                navAgent.MoveBySpline(GetCurretSpline(), navAgent.SplineProgress, 0f, transform.position, 0f);
            }
        }

        public void PauseMoving()
        {
            navAgent.PauseMoving();
        }

        public void ResumeMoving()
        {
            navAgent.ResumeMoving();
        }

        public virtual void MoveTo(Vector3 point, float margin = 0f)
        {
            navAgent.MoveTo(point, margin);
        }

        public virtual void LerpTo(Vector3 start, Vector3 end)
        {
            // Steps at most MaxSpeed times deltaTime toward end, for example 4 times 0.02 = 0.08
            // units per frame. Facing uses only the horizontal direction and is skipped when start
            // and end differ only vertically or are equal.
            Vector3 lerp = Vector3.MoveTowards(start, end, Time.deltaTime * MaxSpeed);
            Vector3 dir = Vector3.ProjectOnPlane(end - start, Vector3.up);
            if (dir.sqrMagnitude >= Mathf.Epsilon)
            {
                Vector3 look = start + dir;
                navAgent.LookAt(look);
            }
            navAgent.Warp(lerp);
        }

        public virtual void MoveBySpline(BezierSpline spline, float endPoint = 0f, float startProgress = 0f, Vector3 startPoint = default, float startSpeed = 0f)
        {
            navAgent.MoveBySpline(spline, endPoint, startProgress, startPoint, startSpeed);
        }

        public virtual BezierSpline GetCurretSpline()
        {
            return navAgent.GetCurrentSpline();
        }

        protected override void KillActorInner(bool dispose = false)
        {
            base.KillActorInner(dispose);

            // Counterpart of the civilian counter increment in AssignJob.
            if (IsJobCompatible(Job, "civilian"))
            {
                (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Metadata["civilianUnitsCount"] -= 1;
            }

            // Movement stops and the inventory is emptied before the agent is told the actor died.
            StopMoving();
            ClearInventory();

            navAgent.KillActor();

            if (Animator != null && Animator.runtimeAnimatorController != null)
            {
                Animator.SetBool(_lyingAnimationHash, true);
                // Refreshes Speed and MovementSpeed once after stopping, together with the lying
                // flag.
                SetAnimatorSpeedValue();
            }
        }

        private void OnWeatherChanged(string weatherType)
        {
        }

        public virtual void ToggleMovement(bool state, bool tryWarp = false)
        {
            navAgent.ToggleMovement(state, tryWarp);
        }

        public void SetBaseMovementSpeed(float speed)
        {
            navAgent.SetBaseMovementSpeed(speed);
        }

        public void SetMovementSpeed(float modifier)
        {
            // The final speed factor is the weather modifier times the given modifier. Without a
            // DayTimeController or weather data the weather factor is 1, so for example a weather
            // modifier of 0.8 with a modifier of 1 gives 0.8.
            var dayTimeController = MonoSingleton<DayTimeController>.Instance;
            float weatherSpeedMod = 1f;
            if (dayTimeController != null)
            {
                var weatherData = WeatherData.GetWeather(dayTimeController.CurrentWeather);
                if (weatherData != null)
                {
                    weatherSpeedMod = weatherData.MovementSpeedModifier;
                }
            }

            if (navAgent != null)
                navAgent.SetMovementSpeed(weatherSpeedMod * modifier);
        }

        protected void SamplePosition(ref Vector3 pos, float margin)
        {
            Movement.SamplePosition(ref pos, margin);
           
        }

        public virtual float GetMaxMovementSpeed()
        {
            return GetParam("velocity");
        }

        public virtual float GetHoursToFullMud()
        {
            return Base.GameConsts.Int("mud_speed");
        }

        public bool IsJob(string baseJob)
        {
            return IsJobCompatible(Job, baseJob);
        }

        public static bool IsJobCompatible(string job, string baseJob)
        {
            // Rules in order: an empty baseJob matches any job, an empty job matches nothing, then
            // exact equality wins. An id without "_t" is first mapped through GetMatch on
            // id_no_tier. Finally, the id's id_no_tier or base_id must equal baseJob.
            if (string.IsNullOrEmpty(baseJob)) return true;
            if (string.IsNullOrEmpty(job)) return false;
            if (job == baseJob) return true;
            if (!job.Contains("_t"))
            {
                job = GameData.Units.GetMatch("id_no_tier", job);
                if (job == baseJob) return true;
            }

            if (GameData.Units[job].id_no_tier == baseJob) return true;
            return GameData.Units[job].base_id == baseJob;
        }

        public void AddItemToInventory(string item, double count)
        {
            // A missing item starts at 0, so amounts add up; a negative count subtracts.
            _inventory.TryGetValue(item, out double currentCount);
            currentCount += count;
            _inventory[item] = currentCount;
        }

        public double GetCarriedItemCount(string item)
        {
            _inventory.TryGetValue(item, out double ret);
            return ret;
        }

        public void ClearInventory()
        {
            _inventory.Clear();
        }


        public void GetInventory(Dictionary<string, double> buffor, bool alsoClear = true)
        {
            // Overwrites any existing key in buffor instead of adding to it. By default the
            // inventory is cleared afterwards.
            foreach(var key in _inventory.Keys)
            {
                buffor[key] = _inventory[key];
            }

            if (alsoClear) ClearInventory();
        }

        public int GetTotalInventoryItemsCount()
        {
            int count = 0;
            foreach(var key in _inventory.Keys)
            {
                // Each amount is truncated before summing, so 1.6 and 1.6 give 2, not 3.
                count += (int) _inventory[key];
            }
            return count;
        }

        /// <summary>
        /// Links in both directions: the reverse call passes the opposite inherit flag and
        /// recursive false, so it does not recurse again. When the other actor inherits from this
        /// one, its energy (stats entry 1) is set to this actor's value right away. Nothing is
        /// linked if either actor has no stats.
        /// </summary>
        public void LinkEnergyTo(ActorMovable other, bool linkedInheritsFromThis, bool recursive = true)
        {
            if(stats is null || other.stats is null)
            {
                return;
            }
            LinkedEnergyActor = other;
            LinkedEnergyActorInherits = linkedInheritsFromThis;
            if (recursive)
            {
                other.LinkEnergyTo(this, !linkedInheritsFromThis, false);
            }
            if(linkedInheritsFromThis)
            {
                LinkedEnergyActor.stats[1].value = stats[1].value;

            }
        }

        public StringDoublePair[] SerializeInventory()
        {
            return SpecificPairUtility.FromDictionary(_inventory);
        }

        public void DeserializeInventory(StringDoublePair[] inventory)
        {
            // Replaces the whole dictionary rather than merging into it.
            _inventory = SpecificPairUtility.ToDictionary(inventory);
        }

        protected override void ApplyStatChanges()
        {
            // LinkedEnergyActorInherits being false means this actor is the inheriting side of the
            // link.
            if(LinkedEnergyActor != null && !LinkedEnergyActorInherits)
            {
                stats[1].pendingChange = 0; // Reset energy changes coming to inheriting unit
            }
            base.ApplyStatChanges();
            if(LinkedEnergyActor != null && LinkedEnergyActorInherits)
            {
                LinkedEnergyActor.stats[1].value = stats[1].value; // Prompt inherited actor to apply your energy changes
            }        
        }
    }
}
