/*
 * Defines the objects drawn on the HUD timeline. The poolable base class, HUDTimelineSeparator,
 * repositions itself every frame from timeOnTimeline through HUDTimeline and asks to be removed
 * once ShouldBeDisposed reports true. Day separators count down one unit per in-game minute event.
 * Markers set up by InitializeCombat subtract frame delta time, while markers set up by
 * InitializeWithActorState recompute their time from an observed actor every frame. Markers also
 * show combat-power pips, raise the music event and switch their own visibility.
 */
using Base;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    /// <summary>
    /// Marks a day boundary; timeOnTimeline holds the minutes until that day starts.
    /// </summary>
    public class HUDTimelineDaySeparator : HUDTimelineSeparator
    {
        [SerializeField] private TMP_Text dayText;
        [SerializeField] private RectTransform separatorRect;
        [SerializeField] private RectTransform containerOfSeparators;

        private int holdingDay;
        public int HoldingDay
        { get { return holdingDay; } }

        /// <summary>
        /// Subscribes on every call; RemoveMarker is the matching unsubscribe, so a pooled
        /// separator must pass through RemoveFromTimeline before being initialized again or it ends
        /// up subscribed twice.
        /// </summary>
        public void InitializeDaySeparator(int dayToSet, float time, float dayWidth)
        {
            timeOnTimeline = time;

            holdingDay = dayToSet;
            SetDayText(HoldingDay);
            SetSize(dayWidth);

            Events.Gameplay.Time.OnMinutePass += OnMinutePass;
        }

        /// <summary>
        /// One builder per digit count so the day number fills a builder of exactly its length: day
        /// 7 uses the one-character builder, day 42 the two-character one, and four or more digits
        /// use bigBuilder.
        /// </summary>
        private StringBuilder smallBuilder = new StringBuilder("9", 1);
        private StringBuilder builder = new StringBuilder("99", 2);
        private StringBuilder mediumBuilder = new StringBuilder("999", 3);
        private StringBuilder bigBuilder = new StringBuilder("9999", 4);

        public void SetDayText(int dayToSet)
        {
            int digitsCount = MathUtility.CountDigits(dayToSet);

            StringBuilder stringBuilder = digitsCount switch
            {
                1 => smallBuilder,
                2 => builder,
                3 => mediumBuilder,
                _ => bigBuilder,
            };

            TextUtility.FillIntToStringBuilder(stringBuilder, dayToSet);

            dayText.SetText(stringBuilder);
        }

        private void SetSize(float width)
        {
            float height = separatorRect.rect.height;
            separatorRect.sizeDelta = new Vector2(width, height);
            LayoutRebuilder.ForceRebuildLayoutImmediate(containerOfSeparators);
        }

        /// <summary>
        /// Ignores the arguments and subtracts one per minute event, matching the minute unit of
        /// timeOnTimeline.
        /// </summary>
        private void OnMinutePass(int hour, int minute)
        { timeOnTimeline--; }

        public override void RemoveMarker()
        {
            Events.Gameplay.Time.OnMinutePass -= OnMinutePass;
        }
    }

    public class HUDTimelineMarker : HUDTimelineSeparator
    {
        /// <summary>
        /// Chooses how RefreshTimer keeps timeOnTimeline current.
        /// </summary>
        private enum DependencyType
        {
            Time, ActorState
        }
        [SerializeField] private TooltipComponent tooltip;

        public HUDTimeline.TimelineMarkerType markerType;

        public string musicName;
        /// <summary>
        /// Remaining time below which the music event fires; it is set only for battleTooFew
        /// markers.
        /// </summary>
        public int musicDuration;

        public Image markerImage;

        public GameObject cpParent;
        public Image[] cp;

        public WoundUtility.AttackInstance attackInstance;

        public Actor ObservedActor
        { get; private set; }

        private DependencyType dependency;

        /// <summary>
        /// State name looked up on ObservedActor to work out the remaining time.
        /// </summary>
        private string observedState;

        protected override void Update()
        {
            base.Update();

            RefreshTimer(true);

            ToggleMarker(ShouldMarkerBeEnabled());
        }

        /// <summary>
        /// For time-driven markers it raises OnStartMarkerMusic on every call while timeOnTimeline
        /// is below musicDuration, and HUDTimeline ignores the repeats while a track is playing;
        /// the countdown by Time.deltaTime runs only from Update and stops once the value reaches
        /// 0. Actor-state markers simply recompute their time.
        /// </summary>
        public void RefreshTimer(bool updateLoop = false)
        {
            switch (dependency)
            {
                case DependencyType.Time:
                    if (timeOnTimeline < musicDuration)
                    { Events.UI.Timeline.OnStartMarkerMusic.Invoke(this); }

                    if (updateLoop && timeOnTimeline > 0)
                    { timeOnTimeline -= Time.deltaTime; }

                    break;
                case DependencyType.ActorState:
                    timeOnTimeline = GetTimeFromActorState();
                    break;
            }
        }

        /// <summary>
        /// A rehabEnd marker stays while its human still has the "rehab" state. An expired battle
        /// marker is removed only while the player's "AttacksHappenedLately" metadata is at least
        /// 0.1, and each removal lowers it by one; below that the marker waits at time 0.
        /// </summary>
        protected override bool ShouldBeDisposed()
        {
            if (markerType == HUDTimeline.TimelineMarkerType.rehabEnd)
            {
                if (ObservedActor is ActorHuman human && human.HasState("rehab"))
                { return false; }
            }

            bool timeDependency = base.ShouldBeDisposed();
            if (timeDependency && markerType < HUDTimeline.TimelineMarkerType.rehabEnd)
            {
                PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                if (player.Metadata["AttacksHappenedLately"] < 0.1f)
                { return false; }

                player.Metadata["AttacksHappenedLately"]--;
                return true;
            }

            return timeDependency;
        }

        public void InitializeCombat(HUDTimeline.TimelineMarkerType type, Sprite markSprite, float time, WoundUtility.AttackInstance attackInstance)
        {
            markerType = type;

            markerImage.sprite = markSprite;
            markerImage.transform.localScale = Vector3.one;

            dependency = DependencyType.Time;
            this.attackInstance = attackInstance;

            // time is an absolute date in minutes, so an attack at FullDate + 300 starts 300
            // minutes from the left edge.
            timeOnTimeline = time - DayTimeController.FullDate;
            RefreshCP(0);

            // Update places the marker each frame, so only the starting transform is reset here.
            transform.position = Vector3.zero;
            transform.LocalReset();

            SetMarkerMusic(type);
        }

        public void InitializeWithActorState(HUDTimeline.TimelineMarkerType type, Sprite markSprite, Actor actor = null, string state = null)
        {
            markerType = type;

            markerImage.sprite = markSprite;
            // Drawn at 0.84 scale, smaller than the battle icons.
            markerImage.transform.localScale = Vector3.one * 0.84f;

            dependency = DependencyType.ActorState;
            ObservedActor = actor;
            observedState = state;

            RefreshCP(GetActorCP());
            timeOnTimeline = GetTimeFromActorState();

            tooltip.enabled = false;

            transform.position = Vector3.zero;
            transform.LocalReset();

            SetMarkerMusic(type);

            ToggleMarker(ShouldMarkerBeEnabled());
        }

        /// <summary>
        /// Non-zero only for rehabEnd markers: buildings give waiting CP, vehicles travelling CP,
        /// and humans CombatPower × combatPowerModifier / STAT_RESOLUTION. With ignoreDecision
        /// false, a human whose permanent and temporary post-rehab decisions are both other than
        /// Join counts 0.
        /// </summary>
        public int GetActorCP(bool ignoreDecision = true)
        {
            if (markerType != HUDTimeline.TimelineMarkerType.rehabEnd)
            { return 0; }

            if (ObservedActor == null)
            { return 0; }

            if (ObservedActor is ActorBuilding building)
            {
                AIBehaviourEmergencyMeasure behaviour = building.GetCurrentBehaviour<AIBehaviourEmergencyMeasure>(true);
                if (behaviour == null)
                { return 0; }

                return (int)behaviour.WaitingCombatPower;
            }

            if (ObservedActor is ActorVehicle vehicle)
            {
                AIBehaviourEmergencyTruck behaviour = vehicle.GetCurrentBehaviour<AIBehaviourEmergencyTruck>(true);
                if (behaviour == null)
                { return 0; }

                return (int)behaviour.TravelingCombatPower;
            }


            if (!ignoreDecision)
            {
                if ((int)ObservedActor.GetParam("PostRehabDecision") != (int)EPostDecision.Join
                    && (int)ObservedActor.GetParam("Temp_PostRehabDecision") != (int)EPostDecision.Join)
                { return 0; }
            }

            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            return (int)(ObservedActor.GetParam("CombatPower") * player.Metadata["combatPowerModifier"] / Actor.STAT_RESOLUTION);
        }

        /// <summary>
        /// Turns on the first cp pips and hides the rest: cp 3 with five images shows indices 0 to
        /// 2, and 0 or less hides all.
        /// </summary>
        private void RefreshCP(int cp)
        {
            for (int i = 0; i < this.cp.Length; i++)
            { this.cp[i].gameObject.SetActive(i < cp); }
        }

        /// <summary>
        /// Hidden past the timeline's width; otherwise time-driven markers always show, a human
        /// shows only when either post-rehab decision is Join, and other actors show.
        /// </summary>
        private bool ShouldMarkerBeEnabled()
        {
            if (timeOnTimeline >= MonoSingleton<HUDTimeline>.Instance.MaxTimeOnTimeline)
            { return false; }

            if (dependency == DependencyType.Time)
            { return true; }

            if (ObservedActor is ActorHuman human)
            {
                ActorStateRehab rehab = human.GetStateOfType("rehab") as ActorStateRehab;
                bool visible = (int)human.GetParam("PostRehabDecision") == (int)EPostDecision.Join
                    || (int)ObservedActor.GetParam("Temp_PostRehabDecision") == (int)EPostDecision.Join;

                return visible;
            }

            return true;
        }

        private void SetMarkerMusic(HUDTimeline.TimelineMarkerType type)
        {
            if (type != HUDTimeline.TimelineMarkerType.battleTooFew)
            { return; }

            musicDuration = GameData.Etc.timeline_music_data.battle_marker_time_int;
            musicName = "CloseBattleMusic";
        }

        /// <summary>
        /// For a human holding the observed state, rehab yields remaining real time − 1 + 75 and
        /// other states remaining time − 1. Without that state, emergency members, CP-includable
        /// actors and actors not choosing Join give 0. Others give 75 until they move toward the
        /// "includingPlace" room, then (1 − ProgressLerp) × 75, e.g. 0.4 gives 45. Buildings with
        /// targets and vehicles refresh the pips as a side effect.
        /// </summary>
        private float GetTimeFromActorState()
        {
            ActorStateEffect state = ObservedActor != null ? ObservedActor.GetState(observedState) : null;

            if (ObservedActor is ActorHuman actor)
            {
                if (state != null)
                {
                    if (state is ActorStateRehab rehabState)
                    { return rehabState.GetRemainingRealTime() - 1 + 75; }

                    return state.State.RemainingTime - 1;
                }
                else if (actor.IsEmergencyMember)
                { return 0; }
                else if (actor.CanBeIncludedToCP)
                { return 0; }
                else if ((int)actor.GetParam("PostRehabDecision") != (int)EPostDecision.Join)
                { return 0; }

                AIBehaviourLeaveEnterHolder holding = ObservedActor.GetCurrentBehaviour<AIBehaviourLeaveEnterHolder>(false);
                if (holding != null && holding.Building != null && holding.Building.GetRoom().BuildingID != "includingPlace")
                { holding = null; }


                if (holding == null) // if actor has not enter rehab place
                { return 75; }

                return (1f - holding.ProgressLerp) * 75;
            }
            else if (ObservedActor is ActorBuilding building)
            {
                AIBehaviourEmergencyMeasure behaviour = building.GetCurrentBehaviour<AIBehaviourEmergencyMeasure>(true);
                if (behaviour == null)
                { return 0; }

                if (behaviour.TargetsCount > 0)
                {
                    RefreshCP((int)behaviour.WaitingCombatPower);
                    return 75;
                }

                return 0;
            }
            else if (ObservedActor is ActorVehicle vehicle)
            {
                AIBehaviourEmergencyTruck behaviour = vehicle.GetCurrentBehaviour<AIBehaviourEmergencyTruck>(true);

                if (behaviour == null) { return 0; }

                if (state is ActorStateEmergencyTravel) // traveling
                {
                    if (behaviour != null)
                    {
                        RefreshCP((int)behaviour.TravelingCombatPower);
                        // TravelTime is scaled by the same 75 used for the other actor-state
                        // cases.
                        return behaviour.TravelTime * 75;
                    }

                    return 0;
                }

                return behaviour.TargetsCount > 0 ? 75 : 0;
            }

            return 0;
        }

        /// <summary>
        /// Acts only on a real change, so the per-frame calls from Update do not raise the refresh
        /// event every frame.
        /// </summary>
        public void ToggleMarker(bool isActive)
        {
            if (markerImage.gameObject.activeSelf != isActive)
            {
                markerImage.gameObject.SetActive(isActive);
                cpParent.SetActive(isActive);

                if (markerType == HUDTimeline.TimelineMarkerType.rehabEnd)
                {
                    // notify timeline update because there might be rehab place metadata set to update
                    Events.UI.Timeline.OnForceRefreshCounter.Invoke();
                }
            }
        }

        public override void RemoveMarker()
        {
            base.RemoveMarker();
        }

        public override string ToString()
        {
            if (markerType == HUDTimeline.TimelineMarkerType.rehabEnd)
            { return string.Format("{0} - Time: {1}, CP: {2}", ObservedActor.Index, timeOnTimeline, GetActorCP()); }

            return string.Format("Time: {0}, Combat {1}-{2}", timeOnTimeline, attackInstance.cpMin, attackInstance.cpHigh);
        }
    }

    /// <summary>
    /// Shared base for everything on the timeline; timeOnTimeline is the distance from the left
    /// edge in the timeline's time units.
    /// </summary>
    public class HUDTimelineSeparator : MonoBehaviour, IAutoPoolable
    {
        public float timeOnTimeline;

        public PoolableObject Poolable { get; private set; }

        /// <summary>
        /// Skipped while a save load is pending. A day separator creates its replacement before
        /// removal so that the index used for the new separator still counts the old one.
        /// </summary>
        protected virtual void Update()
        {
            if (GameSave.LoadPending)
            { return; }

            if (MonoSingleton<HUDTimeline>.Instance != null)
            {
                transform.localPosition = MonoSingleton<HUDTimeline>.Instance.GetPositionOnTimeline(timeOnTimeline);

                if (ShouldBeDisposed())
                {
                    if (this is HUDTimelineDaySeparator)
                    { MonoSingleton<HUDTimeline>.Instance.CreateDaySeparator(true); }

                    MonoSingleton<HUDTimeline>.Instance.RemoveFromTimeline(this);
                }
            }
        }

        public void AssignPoolable(PoolableObject poolable)
        { Poolable = poolable; }

        public virtual void RemoveMarker()
        { }

        /// <summary>
        /// Default rule: the object expires once its time reaches 0 or below.
        /// </summary>
        protected virtual bool ShouldBeDisposed()
        { return timeOnTimeline <= 0; }
    }
}
