/*
 * Runs one scout through three parts in the order the constructor adds them: a global-map move to
 * a destination segment, a timed wait, and a last part that closes the HUD quest, resets the
 * scout's side data and raises ReadyToDispose. OnFire works out totalTime from travel time plus
 * wait time and adds a HUD quest keyed by the destination's region name. CurrentProgress reads
 * elapsed time from whichever move or wait behaviour the scout is running. The owning scouting
 * loop polls ReadyToDispose each tick, then disposes this behaviour and takes the scout back.
 */
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital;

public class AIBehaviourScoutingLocation : AIBehaviour, ICommunicateCallback, GameEventQuest.IQuestHandle
{
	private class Part1_MoveToDestination : Part<AIBehaviourScoutingLocation>
	{
		public override void Fire()
		{
			base.Fire();
			// With no parameters the destination falls back to the root segment; a first parameter
			// that is not a segment yields null through the 'as' cast.
			GlobalMapRegionSegment destination = ((Behaviour.parameters.Count <= 0) ? GlobalMapManager.RootSegment : (Behaviour.parameters[0] as GlobalMapRegionSegment));
			Behaviour.OrderAllActors(BehaviourType.GlobalMapMove, null, Behaviour.sideTargets[0], destination);
		}

		/// <summary>
		/// Finishes when ActorsBackToBehaviour reports true after the move order was given.
		/// </summary>
		public override bool IsFinished()
		{
			return ActorsBackToBehaviour;
		}

		public override void RareUpdate()
		{
		}

		public override void Update()
		{
		}
	}

	private class Part2_WaitForTime : Part<AIBehaviourScoutingLocation>
	{
		public override void Fire()
		{
			base.Fire();
			// The wait is ordered only for the primary scout, through player agent 0's orders, and
			// lasts WaitTime minutes.
			AIBehaviourWaitForTime waitBehaviour = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Orders.CreateBehaviour(BehaviourType.WaitForTime, Behaviour.PrimaryScout) as AIBehaviourWaitForTime;
			waitBehaviour.WaitTimeInMinutes = Behaviour.WaitTime;
		}

		public override bool IsFinished()
		{
			return ActorsBackToBehaviour;
		}

		public override void RareUpdate()
		{
		}

		public override void Update()
		{
		}
	}

	private class Part3_WaitForDispose : Part<AIBehaviourScoutingLocation>
	{
		public override void Fire()
		{
			base.Fire();
			// Closes the HUD quest before the side data is reset.
			Behaviour.OnLocationReached();
			ActorSideDataScout sideData = Behaviour.PrimaryScout.GetSideData<ActorSideDataScout>();
			if ((bool)sideData)
			{
				sideData.Uncancellable = false;
				sideData.OnArriveToSegment();
			}
			// IsFinished below never returns true, so the behaviour stays in this part until the
			// loop sees this flag and disposes it.
			Behaviour.ReadyToDispose = true;
		}

		public override bool IsFinished()
		{
			return false;
		}

		public override void RareUpdate()
		{
		}

		public override void Update()
		{
		}
	}

	private const int DefaultGlobalMapExitTime = 60;

	public string AdditionalDesc;

	private float totalTime;

	public override BehaviourType Type => BehaviourType.ScoutingLocation;

	protected override MainActorType MainActorImportanceType => MainActorType.AnyImportant;

	public override int ListingPriority => 9000;

	/// <summary>
	/// Null when the first actor is not an ActorHuman.
	/// </summary>
	public ActorHuman PrimaryScout => actors[0] as ActorHuman;

	/// <summary>
	/// Read from the first struct param; 0 when no struct params were given.
	/// </summary>
	public int WaitTime
	{
		get
		{
			if (structParams.Count <= 0)
			{
				return 0;
			}
			return structParams[0].Int;
		}
	}

	public bool ReadyToDispose { get; private set; }

	public CallbackParam Param { get; private set; }

	/// <summary>
	/// Elapsed time in the same units as totalTime. Example: totalTime 150 and WaitTime 30; while
	/// moving with TimeMoved 40 it returns 40; once waiting with TimeWaited 10 it returns (150 -
	/// 30) + 10 = 130; once CurrentPart is past 1 it returns 150.
	/// </summary>
	private float CurrentProgress
	{
		get
		{
			if (CurrentPart > 1)
			{
				return totalTime;
			}
			AIBehaviourGlobalMapMove moveBehaviour = PrimaryScout.GetCurrentBehaviour<AIBehaviourGlobalMapMove>();
			AIBehaviourWaitForTime waitBehaviour = PrimaryScout.GetCurrentBehaviour<AIBehaviourWaitForTime>();
			float elapsedTime = 0f;
			if (moveBehaviour != null)
			{
				elapsedTime += moveBehaviour.TimeMoved;
			}
			else if (CurrentPart != -1)
			{
				// With no move running, the travel share is taken as the whole of totalTime minus
				// the wait, which includes any extra 60 added in OnFire.
				elapsedTime += totalTime - (float)WaitTime;
			}
			if (waitBehaviour != null)
			{
				elapsedTime += waitBehaviour.TimeWaited;
			}
			return elapsedTime;
		}
	}

	public float Progress => Mathf.Clamp01(CurrentProgress / totalTime);

	public int TimeRemaining => (int)(totalTime - CurrentProgress);

	public float RemainingTime => CurrentProgress;

	public AIBehaviourScoutingLocation()
	{
		AddPart(new Part1_MoveToDestination());
		AddPart(new Part2_WaitForTime());
		AddPart(new Part3_WaitForDispose());
	}

	/// <summary>
	/// The marker is ignored; any callback marks the behaviour ready to dispose.
	/// </summary>
	public void OnCallback(string marker)
	{
		ReadyToDispose = true;
	}

	protected override bool OnFire()
	{
		ReadyToDispose = false;
		GlobalMapRegionSegment destination = ((parameters.Count > 0) ? (parameters[0] as GlobalMapRegionSegment) : GlobalMapManager.RootSegment);
		// During a save load totalTime is not worked out again; ApplyCustomSerializationData
		// restores it.
		if (!GameSave.LoadPending)
		{
			PrimaryScout.SetParamModifier("VO_AssignmentChanged", 1.1f);
			SceneAudioManager.Play2DSound("FB_Scout_MissionStart");
			ActorSideDataScout sideData = PrimaryScout.GetSideData<ActorSideDataScout>();
			GlobalMapRegionSegment currentSegment = sideData.CurrentSegment;
			totalTime = (float)GlobalMapManager.CalculateMovementTimeToForActor(PrimaryScout, sideData.CurrentSegment, destination) + (float)WaitTime;
			// Adds 60 when either end is unknown or is the root segment. Example: 120 travel + 30
			// wait with a root destination gives 210.
			if (currentSegment == null || destination == null || currentSegment == GlobalMapManager.RootSegment || destination == GlobalMapManager.RootSegment)
			{
				totalTime += 60f;
			}
		}
		GameEventQuest.QuestRawData questRawData = new GameEventQuest.QuestRawData();
		// Looks the segment up again by region and segment name; the result only picks between a
		// scouting quest and a return-to-hospital quest.
		GlobalMapRegionSegment resolvedDestination = GlobalMapManager.FindSegment((destination != null) ? destination.ParentRegion.name : null, ((destination != null) ? destination.name : null));
		int timeRemaining = TimeRemaining;
		questRawData.icon = ScriptableSingleton<IconContainer>.Instance.FindPersonelIcon("scout");
		questRawData.questDataType = ((!(resolvedDestination == GlobalMapManager.RootSegment)) ? GameEventQuest.QuestType.ScoutLocation : GameEventQuest.QuestType.ReturnToHospital);
		// TimeRemaining already includes the wait, so the timer counts WaitTime a second time.
		questRawData.questTimer = timeRemaining + WaitTime;
		questRawData.questName = (destination != null) ? destination.ParentRegion.name : null;
		questRawData.questNamePrefix = "UI_scout_moving_to";
		questRawData.descriptionLockit = AdditionalDesc;
		// The quest hash is the scout's index, so each scout has its own quest entry.
		questRawData.questIDHash = PrimaryScout.Index;
		GameEventQuest gameEventQuest = new GameEventQuest();
		gameEventQuest.Initialize(questRawData, this);
		MonoSingleton<HUDQuestManager>.Instance.AddQuest(gameEventQuest);
		return true;
	}

	private void OnLocationReached()
	{
		GlobalMapRegionSegment destination = ((parameters.Count > 0) ? (parameters[0] as GlobalMapRegionSegment) : GlobalMapManager.RootSegment);
		// Uses the same region name as questName in OnFire, so it closes the quest made there.
		MonoSingleton<HUDQuestManager>.Instance.DisposeQuest((destination != null) ? destination.ParentRegion.name : null);
	}

	protected override void OnDispose()
	{
		// Each disposal counts one more mission in the "sum_missions" temp data.
		TempData.ChangeNumber("sum_missions", 1f);
		SceneAudioManager.Play2DSound("FB_Scout_Return");
		totalTime = 0f;
	}

	/// <summary>
	/// Only totalTime and AdditionalDesc are saved here; the apply method below reads both keys
	/// with the indexer, so a save without them throws KeyNotFoundException.
	/// </summary>
	protected override void GetCustomSerializationData(Dictionary<string, string> container)
	{
		base.GetCustomSerializationData(container);
		container["TotalTime"] = SerializationHelper.SerializeFloat(totalTime);
		container["AdditionalDesc"] = AdditionalDesc;
	}

	protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
	{
		base.ApplyCustomSerializationData(container);
		totalTime = SerializationHelper.DeserializeFloat(container["TotalTime"]);
		AdditionalDesc = container["AdditionalDesc"];
	}
}
