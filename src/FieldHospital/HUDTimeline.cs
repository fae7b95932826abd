/*
 * Runs the HUD timeline, a bar spanning daysOnTimeline days on which day separators and event
 * markers sit according to their remaining time. Separators and markers are taken from the object
 * pool, tracked in two lists, and handed back through RemoveFromTimeline once they report they
 * should be disposed. Many gameplay events only set a refresh flag, and LateUpdate then recomputes
 * the defence forecast at most once per frame by sorting markers by time and walking them while
 * spending the player's available combat power. Priority music for close battle markers is started
 * and stopped here, and playingMusic keeps it to one start until a stop.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
	public class HUDTimeline : MonoSingleton<HUDTimeline>
	{
		public const string DAY_SEPARATOR_NAME = "HUD_TimelineDaySeparator";
		public const string MARKER_NAME = "HUD_TimelineMarker";

		/// <summary>
		/// Timeline width in minutes, set in Awake as daysOnTimeline × 24 × 60, so the default 5
		/// days gives 7200.
		/// </summary>
		private int maxTimeline;
		public int MaxTimeOnTimeline { get { return maxTimeline; } }

		/// <summary>
		/// Read only in Awake and StartTimeline, so changing it afterwards leaves maxTimeline at
		/// its old value.
		/// </summary>
		public int daysOnTimeline = 5;

		private List<HUDTimelineDaySeparator> days = new List<HUDTimelineDaySeparator>();
		private List<HUDTimelineMarker> markers = new List<HUDTimelineMarker>();

		/// <summary>
		/// Stops StartMarkerMusic from starting music again while a track started here is still
		/// marked as playing.
		/// </summary>
		private bool playingMusic;

		[SerializeField] private TextLocalised closestDefenseStrength;
		[SerializeField] private RectTransform timePlace;
		[SerializeField] private Transform slider;
		[SerializeField] private Transform daySeparators;

		[SerializeField] private List<TimelineIcon> icons;

		/// <summary>
		/// Text colours for closestDefenseStrength, chosen by the estimated outcome of the nearest
		/// attack.
		/// </summary>
		public Color combatTooFew;
		public Color combatSolid;
		public Color combatGood;
		public Color combatStrong;

		[Serializable]
		private struct TimelineIcon
		{
			public TimelineMarkerType iconType;
			public Sprite sprite;
		}

		/// <summary>
		/// rehabEnd is declared last, and HUDTimelineMarker.ShouldBeDisposed relies on "&lt;
		/// rehabEnd" to pick out the four battle types.
		/// </summary>
		public enum TimelineMarkerType
		{
			battleTooFew,
			battleGood,
			battleSolid,
			battleStrong,
			rehabEnd
		}

		public override void Awake()
		{
			base.Awake();

			maxTimeline = daysOnTimeline * 24 * 60;

			Events.UI.Timeline.OnStartTimeline += StartTimeline;
			Events.UI.Timeline.OnStartMarkerMusic += StartMarkerMusic;
			Events.UI.Timeline.OnAddActorState += AddStateMarker;

			Events.UI.Timeline.OnToggle += OnToggle;

			Events.Gameplay.Combat.OnDefenderLost += OnRefreshCounter;
			Events.Gameplay.Combat.OnDefenseComplete += OnRefreshCounter;

			Events.Gameplay.Map.OnArtilleryFinished += OnRefreshCounter;
			Events.Gameplay.Map.OnGasAttackFinished += OnRefreshCounter;

			Events.ActorsHolder.OnEnter += OnActorLeveEnterHolder;
			Events.ActorsHolder.OnLeave += OnActorLeveEnterHolder;

			Events.UI.Timeline.OnForceRefreshCounter += OnRefreshCounter;

			Base.Events.Generic.SaveState.OnLoad += OnRefreshCounter;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();

			Events.UI.Timeline.OnStartTimeline -= StartTimeline;
			Events.UI.Timeline.OnStartMarkerMusic -= StartMarkerMusic;
			Events.UI.Timeline.OnAddActorState -= AddStateMarker;

			Events.UI.Timeline.OnToggle -= OnToggle;

			Events.Gameplay.Combat.OnDefenderLost -= OnRefreshCounter;
			Events.Gameplay.Combat.OnDefenseComplete -= OnRefreshCounter;

			Events.Gameplay.Map.OnArtilleryFinished -= OnRefreshCounter;
			Events.Gameplay.Map.OnGasAttackFinished -= OnRefreshCounter;

			Events.ActorsHolder.OnEnter -= OnActorLeveEnterHolder;
			Events.ActorsHolder.OnLeave -= OnActorLeveEnterHolder;

			Events.UI.Timeline.OnForceRefreshCounter -= OnRefreshCounter;

			Base.Events.Generic.SaveState.OnLoad -= OnRefreshCounter;
		}

		private void OnToggle(bool state)
		{ gameObject.SetActive(state); }

		/// <summary>
		/// Lets many events in one frame collapse into a single UpdateCounter call in LateUpdate.
		/// </summary>
		private bool _queuedRefresh;

		private void LateUpdate()
		{
			if (!_queuedRefresh)
			{ return; }

			_queuedRefresh = false;

			UpdateCounter();
		}

		public void QueueRefresh()
		{ _queuedRefresh = true; }


		/// <summary>
		/// Creates daysOnTimeline + 1 separators; the first sits at the minutes left until
		/// midnight, e.g. at 18:00 Time_0_24 is 18, giving (1 − 0.75) × 1440 = 360, then 1800, 3240
		/// and so on, so the extra separator covers the partial day at the end.
		/// </summary>
		private void StartTimeline()
		{
			int startDate = DayTimeController.FullDate;

			for (int d = 0; d < (daysOnTimeline + 1); d++)
			{
				// days[d] is the separator just appended only while days was empty before the loop
				// started.
				CreateDaySeparator();
				days[d].InitializeDaySeparator
				(
					dayToSet: RealTimeUtility.GetDay(startDate + (d * RealTimeUtility.DayToMinutes)),
					time: ((1f - DayTimeController.Time_0_24 / 24f) * 1440f) + (d * 1440),
					dayWidth: (timePlace.rect.width / daysOnTimeline));
			}
		}

		/// <summary>
		/// Unsubscribes the separator, drops it from its list and returns it to the pool. When a
		/// marker goes, the nearest remaining battleTooFew marker decides the music: if it is still
		/// farther away than its musicDuration the track is stopped, and if no such marker remains
		/// any playing track is stopped. The stop uses the removed marker's musicName.
		/// </summary>
		public void RemoveFromTimeline(HUDTimelineSeparator separator)
		{
			separator.RemoveMarker();

			if (separator is HUDTimelineDaySeparator)
			{ days.Remove(separator as HUDTimelineDaySeparator); }

			if (separator is HUDTimelineMarker)
			{
				markers.Remove(separator as HUDTimelineMarker);
				HUDTimelineMarker battleMarker = GetIdicatedMarkerOfTypeOnTimeline(TimelineMarkerType.battleTooFew);
				if (battleMarker)
				{
					// remove music
					if (battleMarker.timeOnTimeline > battleMarker.musicDuration)
					{ StopMarkerMusic(separator as HUDTimelineMarker); }
				}
				else
				{
					if (playingMusic)
					{ StopMarkerMusic(separator as HUDTimelineMarker); }
				}
			}
			ObjectPool.ReturnToPool(separator);
			separator.gameObject.SetActive(false);

			// Removing a marker changes the forecast, so the counter is recomputed next
			// LateUpdate.
			if (separator is HUDTimelineMarker)
			{ QueueRefresh(); }
		}

		/// <summary>
		/// Maps minutes to a local x offset where 0 is the left edge and maxTimeline the right
		/// edge; with width 1000 and maxTimeline 7200, time 0 gives x = −500, 3600 gives 0, and
		/// times past maxTimeline land beyond the right edge.
		/// </summary>
		public Vector3 GetPositionOnTimeline(float timeOnTimeline)
		{
			float progress = timeOnTimeline / maxTimeline;

			Vector3 pos = Vector3.left * ((timePlace.rect.width / 2) - (timePlace.rect.width * progress));

			return pos;
		}

		/// <summary>
		/// With customInitialize it replaces an expiring separator; HUDTimelineSeparator.Update
		/// calls this before RemoveFromTimeline, so days.Count still includes the old one, e.g. 6
		/// separators place the new one at 6 × 1440 = 8640 minutes showing the day 5 days after
		/// FullDate.
		/// </summary>
		public void CreateDaySeparator(bool customInitialize = false)
		{
			HUDTimelineDaySeparator newDay = ObjectPool.GetFromPool(DAY_SEPARATOR_NAME).GetComponent<HUDTimelineDaySeparator>();

			if (customInitialize)
			{
				newDay.InitializeDaySeparator(
					dayToSet: RealTimeUtility.GetDay(DayTimeController.FullDate + ((days.Count - 1) * RealTimeUtility.DayToMinutes)),
					time: days.Count * 1440,
					dayWidth: (timePlace.rect.width / daysOnTimeline));
			}

			Transform trans = newDay.transform;

			trans.SetParent(daySeparators);
			trans.localScale = Vector3.one;
			days.Add(newDay);
		}

		/// <summary>
		/// Markers start hidden; the caller's Initialize call sets type and time, and the marker's
		/// own Update decides visibility.
		/// </summary>
		public HUDTimelineMarker CreateMarker()
		{
			HUDTimelineMarker marker = ObjectPool.GetFromPool(MARKER_NAME).GetComponent<HUDTimelineMarker>();
			marker.ToggleMarker(false);

			marker.transform.SetParent(slider);

			markers.Add(marker);

			return marker;
		}

		/// <summary>
		/// Every battle marker starts with the battleTooFew icon; UpdateCounter later swaps the
		/// sprite for the estimated outcome.
		/// </summary>
		public void CreateBattleMarker(float startDate, WoundUtility.AttackInstance attackInstance)
		{
			CreateMarker().InitializeCombat(TimelineMarkerType.battleTooFew, GetMarkerIcon(TimelineMarkerType.battleTooFew), startDate, attackInstance);

			QueueRefresh();
		}

		private void AddStateMarker(TimelineMarkerType type, Actor actor, string state)
		{
			CreateMarker().InitializeWithActorState(type, GetMarkerIcon(type), actor, state);

			QueueRefresh();
		}

		/// <summary>
		/// Returns the marker of the given type with the pos-th smallest timeOnTimeline, counting
		/// from 0. Each pass drops markers of other types and takes the closest remaining one; when
		/// fewer than pos + 1 match, later passes add null, so null comes back. Both working lists
		/// are borrowed from the generic pool and returned before exit.
		/// </summary>
		private HUDTimelineMarker GetIdicatedMarkerOfTypeOnTimeline(TimelineMarkerType type, int pos = 0)
		{
			if (pos > markers.Count || markers.Count == 0)
			{ return null; }

			List<HUDTimelineMarker> toSelect = ObjectPool.GetFromGenericPool<List<HUDTimelineMarker>>();
			List<HUDTimelineMarker> selected = ObjectPool.GetFromGenericPool<List<HUDTimelineMarker>>();

			toSelect.AddRange(markers);

			int amountToPick = pos + 1;

			for (int j = 0; j < amountToPick; j++)
			{
				HUDTimelineMarker closestMarker = null;
				for (int i = toSelect.Count - 1; i >= 0; i--)
				{
					if (toSelect[i].markerType != type)
					{ toSelect.RemoveAt(i); }
					else if (closestMarker != null)
					{
						if (closestMarker.timeOnTimeline > toSelect[i].timeOnTimeline)
						{ closestMarker = toSelect[i]; }
					}
					else
					{ closestMarker = toSelect[i]; }
				}

				toSelect.Remove(closestMarker);
				selected.Add(closestMarker);
			}

			HUDTimelineMarker toReturn = null;
			if (selected.Count >= amountToPick)
			{ toReturn = selected[pos]; }

			ObjectPool.ReturnToGenericPool(toSelect);
			ObjectPool.ReturnToGenericPool(selected);
			return toReturn;
		}

		/// <summary>
		/// First configured icon of that type wins; null when none is set up in the inspector.
		/// </summary>
		public Sprite GetMarkerIcon(HUDTimeline.TimelineMarkerType type)
		{
			foreach (TimelineIcon icon in icons)
			{
				if (icon.iconType == type)
				{
					return icon.sprite;
				}
			}
			return null;
		}

		public Sprite GetMarkerIcon(WoundUtility.AttackInstance.EstimatedOutcome combatOutcome)
		{
			// Any outcome other than Solid, Good or Strong maps to battleTooFew.
			TimelineMarkerType estimatedOutcome = combatOutcome switch
			{
				WoundUtility.AttackInstance.EstimatedOutcome.Solid => TimelineMarkerType.battleSolid,
				WoundUtility.AttackInstance.EstimatedOutcome.Good => TimelineMarkerType.battleGood,
				WoundUtility.AttackInstance.EstimatedOutcome.Strong => TimelineMarkerType.battleStrong,
				_ => TimelineMarkerType.battleTooFew
			};

			foreach (TimelineIcon icon in icons)
			{
				if (icon.iconType == estimatedOutcome)
				{
					return icon.sprite;
				}
			}
			return null;
		}

		private void StartMarkerMusic(HUDTimelineMarker marker)
		{
			if (!playingMusic && markers.Contains(marker))
			{
				SceneAudioManager.PlayPriorityMusic(marker.musicName);

				playingMusic = true;
			}
		}

		private void StopMarkerMusic(HUDTimelineMarker marker)
		{
			playingMusic = false;
			SceneAudioManager.StopPriorityMusic(marker.musicName);
		}

		/// <summary>
		/// Starts from the player's available combat power and walks markers from nearest to
		/// farthest. A rehabEnd marker adds its actor's CP back, unless that actor runs a
		/// DefensivePointLoop behaviour, because that power returns before later attacks; this is
		/// done even past the timeline's end. Each attack within range is estimated against what
		/// remains and then subtracts its affected CP, e.g. 10 CP, a rehab return of 3 and an
		/// attack taking 4 leave 9 for the next attack.
		/// </summary>
		private void UpdateCounter()
		{
			int remainingCombatPower = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.CountAvailableCombatPower(true);

			FillSortedWorkBuffor();

			// Hidden first so it stays off when no attack lies within the timeline.
			closestDefenseStrength.gameObject.SetActive(false);
			bool queueClosestStrenghtChange = false;
			foreach (HUDTimelineMarker marker in workBuffor)
			{
				if (marker.markerType == TimelineMarkerType.rehabEnd)
				{
					if (!marker.ObservedActor.HasBehaviourOfType(BehaviourType.DefensivePointLoop, true))
					{ remainingCombatPower += marker.GetActorCP(false); }

					continue;
				}

				if (marker.timeOnTimeline >= MaxTimeOnTimeline)
				{ continue; } // in case there are attacks on timeline which should not be displayed

				int attackPower = marker.attackInstance.GetAffectedCP(remainingCombatPower);
				WoundUtility.AttackInstance.EstimatedOutcome outcome = marker.attackInstance.EstimateDefense(remainingCombatPower);
				marker.markerImage.sprite = GetMarkerIcon(outcome);

				// Only the first attack within range, the closest one, sets the summary text and
				// colour.
				if (!queueClosestStrenghtChange)
				{
					queueClosestStrenghtChange = true;

					string textScribe;
					Color colorToSet;
					switch (outcome)
					{
						case WoundUtility.AttackInstance.EstimatedOutcome.Solid:
							textScribe = "HUD_BattleSolid";
							colorToSet = combatSolid;
							break;
						case WoundUtility.AttackInstance.EstimatedOutcome.Good:
							textScribe = "HUD_BattleGood";
							colorToSet = combatGood;
							break;
						case WoundUtility.AttackInstance.EstimatedOutcome.Strong:
							textScribe = "HUD_BattleStrong";
							colorToSet = combatStrong;
							break;
						default:
							textScribe = "HUD_BattleTooFew";
							colorToSet = combatTooFew;
							break;
					}

					closestDefenseStrength.gameObject.SetActive(true);
					closestDefenseStrength.SetText(textScribe);
					closestDefenseStrength.TMPText.color = colorToSet;
				}

				remainingCombatPower -= attackPower;
			}

			// Emptied so the next refresh starts from an empty list.
			workBuffor.Clear();
		}

		/// <summary>
		/// Reused between refreshes instead of allocating a new list each time.
		/// </summary>
		private readonly List<HUDTimelineMarker> workBuffor = new List<HUDTimelineMarker>();

		/// <summary>
		/// Insertion sort by timeOnTimeline, ascending; a marker goes before the first strictly
		/// later entry, so equal times keep the order of markers. RefreshTimer is called without
		/// the update flag, so times are refreshed here without being counted down.
		/// </summary>
		private void FillSortedWorkBuffor()
		{
			foreach (HUDTimelineMarker marker in markers)
			{
				marker.RefreshTimer();
				float currentMarkerTime = marker.timeOnTimeline;

				bool wasInserted = false;
				for (int j = 0; j < workBuffor.Count; j++)
				{
					if (workBuffor[j].timeOnTimeline <= currentMarkerTime)
					{ continue; }

					workBuffor.Insert(j, marker);
					wasInserted = true;
					break;
				}

				if (!wasInserted)
				{ workBuffor.Add(marker); }
			}
		}

		private void OnRefreshCounter()
		{ QueueRefresh(); }

		/// <summary>
		/// Reacts only to nurses entering or leaving a rehab building, and ignores the event while
		/// the nurse's current leave/enter behaviour still targets this same holder.
		/// </summary>
		private void OnActorLeveEnterHolder(ActorHolder holder, ActorHuman actor)
		{
			if (!actor.IsJob("nurse")) {  return; }

			ActorBuilding building = holder.Building;

			if (!building || !building.IsType("rehab")) { return; }

			AIBehaviourLeaveEnterHolder behaviour = actor.GetCurrentBehaviour<AIBehaviourLeaveEnterHolder>(false);
			if (behaviour != null && behaviour.Holder == holder)
			{ return; }

			QueueRefresh();
		}
	}
}
