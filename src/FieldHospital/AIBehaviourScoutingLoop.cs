/*
 * Runs the scouts tent as one part that never finishes; on each update it places arriving scouts
 * and team members, then disposes scouting missions and location trips that are done. It keeps
 * idle leaders in scoutsWaiting, free members in scoutMembersAvailable, and the Scout and
 * ScoutingLocation behaviours it made in missions and movement. Team makeup is kept in actor
 * params (ScoutsCount, AwaitingCount, DogsCount) and in string params for the leader and squad
 * member names. A member who joins a team is killed and recorded by name on the leader. Hiring
 * requests build up per leader in _currentOrders until MakeOrder pays hiring points for them.
 * OnFire subscribes to tent-enter and upgrade events, and OnDispose unsubscribes.
 */
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital;

public class AIBehaviourScoutingLoop : AIBehaviour
{
	private class Part_WorkLoop : Part<AIBehaviourScoutingLoop>
	{
		public override void Fire()
		{
			base.Fire();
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
			// Placement runs before disposal, so a scout that MissionDisposeTick adds as a target
			// is handled on a later tick.
			Behaviour.MainTick();
			Behaviour.MissionDisposeTick();
		}
	}

	/// <summary>
	/// Scout behaviours made by SendToMission; they are disposed here once ReadyToDispose is set.
	/// </summary>
	private readonly List<AIBehaviourScout> missions;

	private readonly List<AIBehaviourScoutingLocation> movement;

	private readonly List<ActorHuman> scoutMembersAvailable;

	private readonly List<ActorHuman> scoutsWaiting;

	/// <summary>
	/// Hiring requests per leader that are not yet paid for; MakeOrder and CancelOrder reset an
	/// entry to 0.
	/// </summary>
	public Dictionary<ActorHuman, int> _currentOrders = new Dictionary<ActorHuman, int>();

	private static readonly string INSUFFICIENT_DOGS_COMMUNICATE = "HUD_Production_NoFreeDog";

	public override BehaviourType Type => BehaviourType.ScoutingLoop;

	protected override OnTargetDeath OnTargetDeathEffect => OnTargetDeath.Remove;

	/// <summary>
	/// Counts listed free members plus side targets with the "scout_member" job that are not
	/// already listed, so no actor is counted twice.
	/// </summary>
	public int AvailableMembersCount
	{
		get
		{
			int listedMembers = ((scoutMembersAvailable != null) ? scoutMembersAvailable.Count : 0);
			int sideMembers = 0;
			foreach (Actor sideTarget in sideTargets)
			{
				ActorHuman actorHuman = sideTarget as ActorHuman;
				if (actorHuman.IsJob("scout_member") && (scoutMembersAvailable == null || !scoutMembersAvailable.Contains(actorHuman)))
				{
					sideMembers++;
				}
			}
			return listedMembers + sideMembers;
		}
	}

	public int GetOrderFor(ActorHuman scoutTeamLeader)
	{
		// A leader with no entry yields the default 0.
		_currentOrders.TryGetValue(scoutTeamLeader, out var value);
		return value;
	}

	public int MissionCount => missions.Count;

	private ActorBuilding ScoutsTent => actors[0] as ActorBuilding;

	public AIBehaviourScoutingLoop()
	{
		scoutsWaiting = new List<ActorHuman>();
		scoutMembersAvailable = new List<ActorHuman>();
		missions = new List<AIBehaviourScout>(10);
		movement = new List<AIBehaviourScoutingLocation>(10);
		AddPart(new Part_WorkLoop());
	}

	protected override bool OnFire()
	{
		Events.ActorsHolder.OnEnter.Subscribe(ScoutsTent.Holder, OnActorEnterHolder);
		Events.Building.Upgrade.OnFinish.Subscribe(BuildingUpgradeFinished);
		// When loading a save, the wait and member lists are rebuilt from side targets, and every
		// mission already in the list is marked as started again on the global map.
		if (GameSave.LoadPending)
		{
			foreach (Actor sideTarget in sideTargets)
			{
				ActorHuman actorHuman = sideTarget as ActorHuman;
				bool isScout = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_t1.id_no_tier);
				bool isScoutMember = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_member_t1.id_no_tier);
				if (isScout)
				{
					scoutsWaiting.Add(sideTarget as ActorHuman);
				}
				else if (isScoutMember && !scoutMembersAvailable.Contains(sideTarget as ActorHuman))
				{
					scoutMembersAvailable.Add(sideTarget as ActorHuman);
				}
			}
			foreach (AIBehaviourScout mission in missions)
			{
				GlobalMapManager.MarkMissionAsStarted(mission.Mission);
			}
		}
		return true;
	}

	private void BuildingUpgradeFinished()
	{
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		// Sets free dogs to kennel capacity minus the dogs held by all actors. Example: capacity 5
		// with leaders holding 2 and 1 gives 2.
		float kennelCapacity = playerGameAgent.Actors.FindBuilding(GameData.Buildings.scout_tent_t1.id_no_tier).GetRoom(0).GetParamMod("kannel_capacity");
		int dogsAssigned = 0;
		foreach (Actor allActor in playerGameAgent.Actors.GetAllActors())
		{
			dogsAssigned += Mathf.RoundToInt(allActor.GetParam("DogsCount"));
		}
		playerGameAgent.Resources.SetAmount("dogs", kennelCapacity - (double)dogsAssigned);
	}

	protected override void OnDispose()
	{
		Events.ActorsHolder.OnEnter.Unsubscribe(ScoutsTent.Holder, OnActorEnterHolder);
		Events.Building.Upgrade.OnFinish.Unsubscribe(BuildingUpgradeFinished);
	}

	private void OnScoutReachedDestination(ActorHolder holder, ActorHuman human)
	{
	}

	private void OnActorEnterHolder(ActorHolder holder, ActorHuman human)
	{
		// A positive voice param set when the mission started plays the mission-end sound once,
		// then resets to 0.
		if ((int)human.GetParam("VO_AssignmentChanged") > 0)
		{
			human.SetParamModifier("VO_AssignmentChanged", 0f);
			SceneAudioManager.Play2DSound("FB_Scout_MissionEnd");
		}
		ActorHuman actorHuman = human;
		bool isScout = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_t1.id_no_tier);
		bool isScoutMember = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_member_t1.id_no_tier);
		// An entering leader takes over target members whose LeaderName matches, while
		// AwaitingCount stays positive. It is read again on each match. Example: AwaitingCount 2
		// and three matching members means only the first two join. Each name is stored under the
		// ScoutsCount value held before its increment.
		if (isScout)
		{
			string leaderName = actorHuman.ToStringShort();
			List<ActorHuman> joinedMembers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			foreach (Actor target in targets)
			{
				ActorHuman squadMember = target as ActorHuman;
				if (squadMember.IsJob(GameData.Units.scout_member_t1.id_no_tier) && !(squadMember.GetStringParam("LeaderName") != leaderName))
				{
					int awaitingCount = Mathf.RoundToInt(actorHuman.GetParam("AwaitingCount"));
					if (awaitingCount > 0)
					{
						joinedMembers.Add(squadMember);
						int scoutsCount = Mathf.RoundToInt(actorHuman.GetParam("ScoutsCount"));
						scoutMembersAvailable.Remove(squadMember);
						actorHuman.SetParamModifier("ScoutsCount", scoutsCount + 1);
						actorHuman.SetParamModifier("AwaitingCount", awaitingCount - 1);
						string toAdd = squadMember.ToStringShort();
						human.SetStringParam($"SquadMemberName_{scoutsCount}", toAdd);
					}
				}
			}
			// Removal and killing wait until after the loop because RemoveTarget changes the
			// targets collection being iterated.
			for (int memberIndex = joinedMembers.Count - 1; memberIndex >= 0; memberIndex--)
			{
				RemoveTarget(joinedMembers[memberIndex]);
				joinedMembers[memberIndex].KillActor();
			}
			ObjectPool.ReturnToGenericPool(joinedMembers);
		}
		else if (isScoutMember)
		{
			// An entering member links to the first matching "scout" leader in targets that still
			// has an awaiting slot; the return then stops it from becoming a side target.
			string leaderName = actorHuman.GetStringParam("LeaderName");
			foreach (Actor target in targets)
			{
				ActorHuman leader = target as ActorHuman;
				if (leader.IsJob("scout") && !(leader.ToStringShort() != leaderName) && TryLinkActorToLeader(actorHuman, leader))
				{
					return;
				}
			}
		}
		// Other scouts and members become side targets for MainTick, unless they are already
		// targets or busy with a Scout or ScoutingLocation behaviour.
		if (!targets.Contains(human) && (isScout || isScoutMember) && !human.HasBehaviourOfType(BehaviourType.Scout) && !human.HasBehaviourOfType(BehaviourType.ScoutingLocation))
		{
			sideTargets.Add(human);
		}
	}

	private void MainTick()
	{
		if (sideTargets.Count == 0)
		{
			return;
		}
		// Walks backwards so RemoveAt does not shift entries not yet visited.
		for (int sideIndex = sideTargets.Count - 1; sideIndex >= 0; sideIndex--)
		{
			ActorHuman actorHuman = sideTargets[sideIndex] as ActorHuman;
			if (actorHuman.IsJob("scout_member_t1"))
			{
				string leaderName = actorHuman.GetStringParam("LeaderName");
				if (string.IsNullOrEmpty(leaderName))
				{
					// A member with no leader name stays a side target and is checked again on
					// every tick.
					continue;
				}
				ActorHuman leader = null;
				foreach (Actor target in targets)
				{
					ActorHuman candidate = target as ActorHuman;
					if ((object)candidate != null && !(candidate.ToStringShort() != leaderName))
					{
						leader = candidate;
						break;
					}
				}
				if (leader == null)
				{
					continue;
				}
				// The member stays a side target when the leader has no awaiting slot.
				TryLinkActorToLeader(actorHuman, leader);
			}
			else
			{
				// Every side target that is not a scout_member_t1 moves straight into targets,
				// which runs OnAddTarget.
				sideTargets.RemoveAt(sideIndex);
				AddTarget(actorHuman);
			}
		}
	}

	/// <summary>
	/// Uses up one awaiting slot on the leader, lowers ArrivedMembers if positive, and records the
	/// member's name under the old ScoutsCount before killing the member. Example: ScoutsCount 2,
	/// AwaitingCount 1 gives ScoutsCount 3, AwaitingCount 0 and SquadMemberName_2. Returns false
	/// and changes nothing when AwaitingCount is 0.
	/// </summary>
	private bool TryLinkActorToLeader(ActorHuman member, ActorHuman leader)
	{
		int awaitingCount = Mathf.RoundToInt(leader.GetParam("AwaitingCount"));
		int arrivedMembers = Mathf.RoundToInt(leader.GetParam("ArrivedMembers"));
		if (awaitingCount > 0)
		{
			int scoutsCount = Mathf.RoundToInt(leader.GetParam("ScoutsCount"));
			leader.SetParamModifier("ScoutsCount", scoutsCount + 1);
			leader.SetParamModifier("AwaitingCount", awaitingCount - 1);
			if (arrivedMembers > 0)
			{
				leader.SetParamModifier("ArrivedMembers", arrivedMembers - 1);
			}
			string toAdd = member.ToStringShort();
			scoutMembersAvailable.Remove(member);
			leader.SetStringParam($"SquadMemberName_{scoutsCount}", toAdd);
			member.KillActor();
			Events.Gameplay.Scouting.OnTeamGotNewMember.Invoke(member);
			return true;
		}
		return false;
	}

	private void MissionDisposeTick()
	{
		for (int i = 0; i < missions.Count; i++)
		{
			// Missions with no actors or no mission name are dropped without Dispose; i-- keeps
			// the index on the next entry.
			if (missions[i].ActorsCount == 0 || string.IsNullOrEmpty(missions[i].Mission))
			{
				missions.RemoveAt(i--);
			}
			else if (missions[i].ReadyToDispose)
			{
				// The mission is finished on the global map before the behaviour is disposed, and
				// its main actor is read first so it can come back as a target.
				GlobalMapManager.FinishMission(missions[i].Mission);
				Actor mainActor = missions[i].GetMainActor();
				missions[i].Dispose();
				missions.RemoveAt(i);
				AddTarget(mainActor);
			}
		}
		for (int j = 0; j < movement.Count; j++)
		{
			// Same pass for location trips, with no global-map finish step.
			if (movement[j].ActorsCount == 0)
			{
				movement.RemoveAt(j--);
			}
			else if (movement[j].ReadyToDispose)
			{
				Actor mainActor = movement[j].GetMainActor();
				movement[j].Dispose();
				movement.RemoveAt(j);
				AddTarget(mainActor);
			}
		}
	}

	/// <summary>
	/// Appends to the caller's list and does not clear it first.
	/// </summary>
	public void FetchIdleScouts(ref List<ActorHuman> actors, int scoutCount, bool requiresDog)
	{
		foreach (ActorHuman scout in scoutsWaiting)
		{
			if (MeetsRequirements(scout, scoutCount, requiresDog))
			{
				actors.Add(scout);
			}
		}
	}

	public bool MeetsRequirements(Actor actor, int scoutCount, bool requiresDog)
	{
		// Example: ScoutsCount 3, scoutCount 2, requiresDog true and DogsCount 0 gives false.
		int scoutsCount = (int)actor.GetParam("ScoutsCount");
		int dogsCount = (int)actor.GetParam("DogsCount");
		return scoutsCount >= scoutCount && (dogsCount > 0 || !requiresDog);
	}

	public void SendToMission(string mission, Actor actor, bool cancelBlocked = false)
	{
		ActorSideDataScout sideData = actor.GetSideData<ActorSideDataScout>();
		// Nothing happens when the scout's current task cannot be cancelled.
		if (CancelCurrentMission(sideData))
		{
			sideData.Uncancellable = cancelBlocked;
			RemoveTarget(actor);
			PlayerHuman playerAgent = PlayersManager.GetPlayerAgent<PlayerHuman>();
			GlobalMapManager.ScoutingQuest missionDetails = GlobalMapManager.GetMissionDetails(mission);
			// The behaviour gets the dummy destination for the mission's region; the scout leaves
			// targets first so the loop does not hold it during the mission.
			AIBehaviourScout aIBehaviourScout = playerAgent.Orders.CreateBehaviour(BehaviourType.Scout, actor, null, GlobalMapManager.GetDummyDestinationForMission(missionDetails.region), mission) as AIBehaviourScout;
			missions.Add(aIBehaviourScout);
			GlobalMapManager.MarkMissionAsStarted(mission);
		}
	}

	public void SendToLocation(string region, GlobalMapRegionSegment segment, ActorHuman actor, string description, int waitTime = 0, bool cancelBlocked = false)
	{
		ActorSideDataScout sideData = actor.GetSideData<ActorSideDataScout>();
		if (CancelCurrentMission(sideData))
		{
			sideData.Uncancellable = cancelBlocked;
			RemoveTarget(actor);
			PlayerHuman playerAgent = PlayersManager.GetPlayerAgent<PlayerHuman>();
			ActorBuilding dummyDestinationForMission = GlobalMapManager.GetDummyDestinationForMission(region);
			// The wait time is passed as a behaviour param. segment must not be null, because
			// segment.name is read for the event.
			AIBehaviourScoutingLocation aIBehaviourScoutingLocation = playerAgent.Orders.CreateBehaviour(BehaviourType.ScoutingLocation, actor, null, dummyDestinationForMission, segment, (BehaviourParam)waitTime) as AIBehaviourScoutingLocation;
			aIBehaviourScoutingLocation.AdditionalDesc = description;
			Events.Gameplay.Scouting.OnLootingSendActor.Invoke(region, segment.name, actor);
			movement.Add(aIBehaviourScoutingLocation);
		}
	}

	/// <summary>
	/// Returns false only for an uncancellable scout. Otherwise it closes the quest for a running
	/// mission or location trip, raises the matching cancel event and purges all behaviours. It
	/// also returns true when the scout had no task.
	/// </summary>
	private static bool CancelCurrentMission(ActorSideDataScout scoutData)
	{
		if (scoutData.Uncancellable)
		{
			return false;
		}
		if (!string.IsNullOrEmpty(scoutData.CurrentMission))
		{
			GlobalMapManager.ScoutingQuest missionDetails = GlobalMapManager.GetMissionDetails(scoutData.CurrentMission);
			MonoSingleton<HUDQuestManager>.Instance.DisposeQuest(missionDetails.locKey);
			GlobalMapManager.UnlockMission(missionDetails);
			scoutData.RemoveCurrentMission();
			Events.Gameplay.Scouting.OnMissionCancel.Invoke(missionDetails.id, scoutData.Actor);
		}
		else if (scoutData.TargetSegment != null)
		{
			MonoSingleton<HUDQuestManager>.Instance.DisposeQuest(scoutData.TargetSegment.ParentRegion.name);
			Events.Gameplay.Scouting.OnLootingCancelActor.Invoke(scoutData.TargetSegment.ParentRegion.name, scoutData.TargetSegment.name, scoutData.Actor);
		}
		scoutData.Actor.PurgeBehaviours();
		return true;
	}

	public void AddMemberToScoutTeam(ActorHuman scoutTeamLeader)
	{
		// With no free member a hiring order is queued instead.
		if (scoutMembersAvailable.Count <= 0)
		{
			IncreaseOrder(scoutTeamLeader);
			return;
		}
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		ActorBuilding buildingOnLoad = playerGameAgent.Actors.FindBuilding("scout_tent");
		// Max team size is the base count plus the tent room's "scout_team_size" modifier, e.g. 3
		// + 1 = 4.
		int maxTeamSize = GameData.Etc.scouting.base_scout_count_int + Mathf.RoundToInt(buildingOnLoad.GetRoom(0).GetParamMod("scout_team_size"));
		int scoutsCount = Mathf.RoundToInt(scoutTeamLeader.GetParam("ScoutsCount"));
		if (scoutsCount >= maxTeamSize)
		{
			return;
		}
		// The first free member is used up and killed. Only ScoutsCount changes; no squad name is
		// recorded.
		ActorHuman actorHuman = scoutMembersAvailable[0];
		scoutMembersAvailable.Remove(actorHuman);
		actorHuman.KillActor();
		scoutTeamLeader.SetParamModifier("ScoutsCount", scoutsCount + 1);
	}

	private void IncreaseOrder(ActorHuman scoutTeamLeader)
	{
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		ActorBuilding buildingOnLoad = playerGameAgent.Actors.FindBuilding("scout_tent");
		int maxTeamSize = GameData.Etc.scouting.base_scout_count_int + Mathf.RoundToInt(buildingOnLoad.GetRoom(0).GetParamMod("scout_team_size"));
		int scoutsCount = Mathf.RoundToInt(scoutTeamLeader.GetParam("ScoutsCount"));
		int awaitingCount = Mathf.RoundToInt(scoutTeamLeader.GetParam("AwaitingCount"));
		// Slots not filled or already on order. Example: max 4, ScoutsCount 2, AwaitingCount 1
		// gives 1, so the order can rise only to 1.
		int freeSlots = maxTeamSize - scoutsCount - awaitingCount;
		int orderFor = GetOrderFor(scoutTeamLeader);
		if (orderFor < freeSlots)
		{
			_currentOrders[scoutTeamLeader] = orderFor + 1;
		}
	}

	private void DecreaseOrder(ActorHuman scoutTeamLeader)
	{
		int orderFor = GetOrderFor(scoutTeamLeader);
		// Never goes below 0; with an order of 0, Clamp(-1, 0, 0) keeps it at 0.
		_currentOrders[scoutTeamLeader] = Mathf.Clamp(orderFor - 1, 0, orderFor);
	}

	public void MakeOrder(ActorHuman scoutTeamLeader)
	{
		int orderFor = GetOrderFor(scoutTeamLeader);
		if (orderFor == 0)
		{
			return;
		}
		int singleScoutOrderCost = HUDScoutingActorEditableEntry.SingleScoutOrderCost;
		// Example: 2 ordered at a cost of 50 each needs 100 hiring points; with fewer points the
		// order is kept and nothing is spent.
		int totalCost = orderFor * singleScoutOrderCost;
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		if (playerGameAgent.Resources["hiring_pts"] < (double)totalCost)
		{
			return;
		}
		playerGameAgent.Resources["hiring_pts"] -= totalCost;
		TrainController.CallToGivePersonel(orderFor, totalCost, GameData.Units.scout_member_t1.id_no_tier, scoutTeamLeader.ToStringShort());
		int awaitingCount = Mathf.RoundToInt(scoutTeamLeader.GetParam("AwaitingCount"));
		// Ordered members count as awaiting until they arrive and link to this leader.
		scoutTeamLeader.SetParamModifier("AwaitingCount", awaitingCount + orderFor);
		_currentOrders[scoutTeamLeader] = 0;
	}

	public void CancelOrder(ActorHuman scoutTeamLeader)
	{
		_currentOrders[scoutTeamLeader] = 0;
	}

	/// <summary>
	/// Lowers in this order: a pending order, then an awaiting slot, then an actual member.
	/// Removing a member makes a new random scout_member_t1 that enters the tent and becomes free.
	/// </summary>
	public void RemoveMemberFromScoutTeam(ActorHuman scoutTeamLeader)
	{
		if (GetOrderFor(scoutTeamLeader) > 0)
		{
			DecreaseOrder(scoutTeamLeader);
			return;
		}
		int awaitingCount = Mathf.RoundToInt(scoutTeamLeader.GetParam("AwaitingCount"));
		if (awaitingCount > 0)
		{
			scoutTeamLeader.SetParamModifier("AwaitingCount", awaitingCount - 1);
			return;
		}
		int scoutsCount = Mathf.RoundToInt(scoutTeamLeader.GetParam("ScoutsCount"));
		if (scoutsCount <= 0)
		{
			return;
		}
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		ActorHuman actorHuman = playerGameAgent.Actors.CreateRandomActor(GameData.Units.scout_member_t1.id_no_tier);
		ScoutsTent.Holder.ActorEnter(actorHuman, SlotType.Worker);
		scoutMembersAvailable.Add(actorHuman);
		scoutTeamLeader.SetParamModifier("ScoutsCount", scoutsCount - 1);
	}

	public void AddDogToScoutTeam(ActorHuman scoutTeamLeader)
	{
		// Capped at max_dog_count_int, and a dog is added only while the "dogs" resource is above
		// 0.
		int dogsCount = Mathf.RoundToInt(scoutTeamLeader.GetParam("DogsCount"));
		if (dogsCount >= GameData.Etc.scouting.max_dog_count_int)
		{
			return;
		}
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		if (!(playerGameAgent.Resources["dogs"] <= 0.0))
		{
			scoutTeamLeader.SetParamModifier("DogsCount", dogsCount + 1);
			playerGameAgent.Resources["dogs"] -= 1.0;
			Events.Gameplay.Scouting.OnTeamDogsCountChanged.Invoke(arg1: true, scoutTeamLeader);
		}
	}

	public void RemoveDogFromScoutTeam(ActorHuman scoutTeamLeader)
	{
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		int dogsCount = Mathf.RoundToInt(scoutTeamLeader.GetParam("DogsCount"));
		// The dog goes back to the "dogs" resource only when the leader holds one.
		if (dogsCount > 0)
		{
			scoutTeamLeader.SetParamModifier("DogsCount", dogsCount - 1);
			playerGameAgent.Resources["dogs"] += 1.0;
			Events.Gameplay.Scouting.OnTeamDogsCountChanged.Invoke(arg1: false, scoutTeamLeader);
		}
	}

	public bool IsMissionActive(string mission)
	{
		return GetMissionID(mission) > -1;
	}

	public bool AreScoutsOnTheMove(string mission)
	{
		if (!AreScoutsMovingToTheMission(mission))
		{
			return AreScoutsReturningFromTheMission(mission);
		}
		return true;
	}

	public bool AreScoutsMovingToTheMission(string mission)
	{
		int missionID = GetMissionID(mission);
		if (missionID > -1)
		{
			return missions[missionID].AreScoutsMovingToMission;
		}
		return false;
	}

	public bool AreScoutsReturningFromTheMission(string mission)
	{
		int missionID = GetMissionID(mission);
		if (missionID > -1)
		{
			return missions[missionID].AreScoutsReturningFromMission;
		}
		return false;
	}

	/// <summary>
	/// Linear search by mission name; -1 when not found. The other mission queries build on this
	/// index.
	/// </summary>
	public int GetMissionID(string mission)
	{
		for (int i = 0; i < missions.Count; i++)
		{
			if (missions[i].Mission == mission)
			{
				return i;
			}
		}
		return -1;
	}

	public AIBehaviourScout FindMission(string mission)
	{
		int missionID = GetMissionID(mission);
		if (missionID > -1)
		{
			return missions[missionID];
		}
		return null;
	}

	protected override void OnAddTarget(Actor target)
	{
		ActorHuman actorHuman = target as ActorHuman;
		bool isScout = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_t1.id_no_tier);
		bool isScoutMember = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_member_t1.id_no_tier);
		// Sorted into the wait or member list before base.OnAddTarget runs.
		if (isScout)
		{
			scoutsWaiting.Add(actorHuman);
		}
		else if (isScoutMember)
		{
			scoutMembersAvailable.Add(actorHuman);
		}
		base.OnAddTarget(target);
		ActorSideDataScout sideData = target.GetSideData<ActorSideDataScout>();
		// Scouts whose side data has a current segment are out on the map, so they are not sent
		// into the tent.
		if (sideData && sideData.CurrentSegment != null)
		{
			return;
		}
		OrderActor(BehaviourType.LeaveEnterHolder, target, null, ScoutsTent);
	}

	protected override void OnRemoveTarget(Actor target)
	{
		base.OnRemoveTarget(target);
		// List.Remove on an actor that is not in the list, or on a null cast, leaves the list
		// unchanged.
		scoutsWaiting.Remove(target as ActorHuman);
		scoutMembersAvailable.Remove(target as ActorHuman);
	}

	public void StartRelieveSoldier(ActorHuman actor)
	{
		// Takes the scout off the wait list only; it stays a target.
		scoutsWaiting.Remove(actor);
	}

	/// <summary>
	/// Saves each list as a count plus the Index of each entry, under numbered keys.
	/// </summary>
	protected override void GetCustomSerializationData(Dictionary<string, string> container)
	{
		base.GetCustomSerializationData(container);
		container["MissionsCount"] = missions.Count.ToString();
		for (int i = 0; i < missions.Count; i++)
		{
			container[$"Mission{i}"] = missions[i].Index.ToString();
		}
		container["MovementCount"] = movement.Count.ToString();
		for (int j = 0; j < movement.Count; j++)
		{
			container[$"Movement{j}"] = movement[j].Index.ToString();
		}
		container["ScoutsWaiting"] = scoutsWaiting.Count.ToString();
		for (int k = 0; k < scoutsWaiting.Count; k++)
		{
			container[$"ScoutWaiting{k}"] = scoutsWaiting[k].Index.ToString();
		}
		container["ScoutMembersAvailable"] = scoutMembersAvailable.Count.ToString();
		for (int l = 0; l < scoutMembersAvailable.Count; l++)
		{
			container[$"ScoutMembersAvailable{l}"] = scoutMembersAvailable[l].Index.ToString();
		}
	}

	protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
	{
		base.ApplyCustomSerializationData(container);
		// Entries are looked up again by ID; an ID that does not resolve to the expected type is
		// added as null through the 'as' cast.
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent;
		int missionsCount = int.Parse(container["MissionsCount"]);
		int movementCount = int.Parse(container["MovementCount"]);
		int waitingCount = int.Parse(container["ScoutsWaiting"]);
		int availableCount = int.Parse(container["ScoutMembersAvailable"]);
		for (int i = 0; i < missionsCount; i++)
		{
			AIBehaviourScout mission = playerGameAgent.Orders.FindBehaviourByID(int.Parse(container[$"Mission{i}"])) as AIBehaviourScout;
			missions.Add(mission);
		}
		for (int j = 0; j < movementCount; j++)
		{
			AIBehaviourScoutingLocation location = playerGameAgent.Orders.FindBehaviourByID(int.Parse(container[$"Movement{j}"])) as AIBehaviourScoutingLocation;
			movement.Add(location);
		}
		for (int k = 0; k < waitingCount; k++)
		{
			scoutsWaiting.Add(playerGameAgent.Actors.FindActorByIndex(int.Parse(container[$"ScoutWaiting{k}"])) as ActorHuman);
		}
		for (int l = 0; l < availableCount; l++)
		{
			scoutMembersAvailable.Add(playerGameAgent.Actors.FindActorByIndex(int.Parse(container[$"ScoutMembersAvailable{l}"])) as ActorHuman);
		}
	}
}
