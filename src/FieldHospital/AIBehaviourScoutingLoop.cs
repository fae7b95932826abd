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
			Behaviour.MainTick();
			Behaviour.MissionDisposeTick();
		}
	}

	private readonly List<AIBehaviourScout> missions;

	private readonly List<AIBehaviourScoutingLocation> movement;

	private readonly List<ActorHuman> scoutMembersAvailable;

	private readonly List<ActorHuman> scoutsWaiting;

	public Dictionary<ActorHuman, int> _currentOrders = new Dictionary<ActorHuman, int>();

	private static readonly string INSUFFICIENT_DOGS_COMMUNICATE = "HUD_Production_NoFreeDog";

	public override BehaviourType Type => BehaviourType.ScoutingLoop;

	protected override OnTargetDeath OnTargetDeathEffect => OnTargetDeath.Remove;

	public int AvailableMembersCount
	{
		get
		{
			int num = ((scoutMembersAvailable != null) ? scoutMembersAvailable.Count : 0);
			int num2 = 0;
			foreach (Actor sideTarget in sideTargets)
			{
				ActorHuman actorHuman = sideTarget as ActorHuman;
				if (actorHuman.IsJob("scout_member") && (scoutMembersAvailable == null || !scoutMembersAvailable.Contains(actorHuman)))
				{
					num2++;
				}
			}
			return num + num2;
		}
	}

	public int GetOrderFor(ActorHuman scoutTeamLeader)
	{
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
		if (GameSave.LoadPending)
		{
			foreach (Actor sideTarget in sideTargets)
			{
				ActorHuman actorHuman = sideTarget as ActorHuman;
				bool flag = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_t1.id_no_tier);
				bool flag2 = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_member_t1.id_no_tier);
				if (flag)
				{
					scoutsWaiting.Add(sideTarget as ActorHuman);
				}
				else if (flag2 && !scoutMembersAvailable.Contains(sideTarget as ActorHuman))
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
		float num = playerGameAgent.Actors.FindBuilding(GameData.Buildings.scout_tent_t1.id_no_tier).GetRoom(0).GetParamMod("kannel_capacity");
		int num2 = 0;
		foreach (Actor allActor in playerGameAgent.Actors.GetAllActors())
		{
			num2 += Mathf.RoundToInt(allActor.GetParam("DogsCount"));
		}
		playerGameAgent.Resources.SetAmount("dogs", num - (double)num2);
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
		if ((int)human.GetParam("VO_AssignmentChanged") > 0)
		{
			human.SetParamModifier("VO_AssignmentChanged", 0f);
			SceneAudioManager.Play2DSound("FB_Scout_MissionEnd");
		}
		ActorHuman actorHuman = human;
		bool flag = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_t1.id_no_tier);
		bool flag2 = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_member_t1.id_no_tier);
		if (flag)
		{
			string s = actorHuman.ToStringShort();
			List<ActorHuman> fromGenericPool = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			foreach (Actor target in targets)
			{
				ActorHuman actorHuman2 = target as ActorHuman;
				if (actorHuman2.IsJob(GameData.Units.scout_member_t1.id_no_tier) && !(actorHuman2.GetStringParam("LeaderName") != s))
				{
					int num = Mathf.RoundToInt(actorHuman.GetParam("AwaitingCount"));
					if (num > 0)
					{
						fromGenericPool.Add(actorHuman2);
						int num2 = Mathf.RoundToInt(actorHuman.GetParam("ScoutsCount"));
						scoutMembersAvailable.Remove(actorHuman2);
						actorHuman.SetParamModifier("ScoutsCount", num2 + 1);
						actorHuman.SetParamModifier("AwaitingCount", num - 1);
						string toAdd = actorHuman2.ToStringShort();
						human.SetStringParam($"SquadMemberName_{num2}", toAdd);
					}
				}
			}
			for (int num3 = fromGenericPool.Count - 1; num3 >= 0; num3--)
			{
				RemoveTarget(fromGenericPool[num3]);
				fromGenericPool[num3].KillActor();
			}
			ObjectPool.ReturnToGenericPool(fromGenericPool);
		}
		else if (flag2)
		{
			string stringParam = actorHuman.GetStringParam("LeaderName");
			foreach (Actor target2 in targets)
			{
				ActorHuman actorHuman3 = target2 as ActorHuman;
				if (actorHuman3.IsJob("scout") && !(actorHuman3.ToStringShort() != stringParam) && TryLinkActorToLeader(actorHuman, actorHuman3))
				{
					return;
				}
			}
		}
		if (!targets.Contains(human) && (flag || flag2) && !human.HasBehaviourOfType(BehaviourType.Scout) && !human.HasBehaviourOfType(BehaviourType.ScoutingLocation))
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
		for (int num = sideTargets.Count - 1; num >= 0; num--)
		{
			ActorHuman actorHuman = sideTargets[num] as ActorHuman;
			if (actorHuman.IsJob("scout_member_t1"))
			{
				string stringParam = actorHuman.GetStringParam("LeaderName");
				if (string.IsNullOrEmpty(stringParam))
				{
					continue;
				}
				ActorHuman actorHuman2 = null;
				foreach (Actor target in targets)
				{
					ActorHuman actorHuman3 = target as ActorHuman;
					if ((object)actorHuman3 != null && !(actorHuman3.ToStringShort() != stringParam))
					{
						actorHuman2 = actorHuman3;
						break;
					}
				}
				if (actorHuman2 == null)
				{
					continue;
				}
				TryLinkActorToLeader(actorHuman, actorHuman2);
			}
			else
			{
				sideTargets.RemoveAt(num);
				AddTarget(actorHuman);
			}
		}
	}

	private bool TryLinkActorToLeader(ActorHuman member, ActorHuman leader)
	{
		int num = Mathf.RoundToInt(leader.GetParam("AwaitingCount"));
		int num2 = Mathf.RoundToInt(leader.GetParam("ArrivedMembers"));
		if (num > 0)
		{
			int num3 = Mathf.RoundToInt(leader.GetParam("ScoutsCount"));
			leader.SetParamModifier("ScoutsCount", num3 + 1);
			leader.SetParamModifier("AwaitingCount", num - 1);
			if (num2 > 0)
			{
				leader.SetParamModifier("ArrivedMembers", num2 - 1);
			}
			string toAdd = member.ToStringShort();
			scoutMembersAvailable.Remove(member);
			leader.SetStringParam($"SquadMemberName_{num3}", toAdd);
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
			if (missions[i].ActorsCount == 0 || string.IsNullOrEmpty(missions[i].Mission))
			{
				missions.RemoveAt(i--);
			}
			else if (missions[i].ReadyToDispose)
			{
				GlobalMapManager.FinishMission(missions[i].Mission);
				Actor mainActor = missions[i].GetMainActor();
				missions[i].Dispose();
				missions.RemoveAt(i);
				AddTarget(mainActor);
			}
		}
		for (int j = 0; j < movement.Count; j++)
		{
			if (movement[j].ActorsCount == 0)
			{
				movement.RemoveAt(j--);
			}
			else if (movement[j].ReadyToDispose)
			{
				Actor mainActor2 = movement[j].GetMainActor();
				movement[j].Dispose();
				movement.RemoveAt(j);
				AddTarget(mainActor2);
			}
		}
	}

	public void FetchIdleScouts(ref List<ActorHuman> actors, int scoutCount, bool requiresDog)
	{
		foreach (ActorHuman item in scoutsWaiting)
		{
			if (MeetsRequirements(item, scoutCount, requiresDog))
			{
				actors.Add(item);
			}
		}
	}

	public bool MeetsRequirements(Actor actor, int scoutCount, bool requiresDog)
	{
		int num = (int)actor.GetParam("ScoutsCount");
		int num2 = (int)actor.GetParam("DogsCount");
		return num >= scoutCount && (num2 > 0 || !requiresDog);
	}

	public void SendToMission(string mission, Actor actor, bool cancelBlocked = false)
	{
		ActorSideDataScout sideData = actor.GetSideData<ActorSideDataScout>();
		if (CancelCurrentMission(sideData))
		{
			sideData.Uncancellable = cancelBlocked;
			RemoveTarget(actor);
			PlayerHuman playerAgent = PlayersManager.GetPlayerAgent<PlayerHuman>();
			GlobalMapManager.ScoutingQuest missionDetails = GlobalMapManager.GetMissionDetails(mission);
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
			AIBehaviourScoutingLocation aIBehaviourScoutingLocation = playerAgent.Orders.CreateBehaviour(BehaviourType.ScoutingLocation, actor, null, dummyDestinationForMission, segment, (BehaviourParam)waitTime) as AIBehaviourScoutingLocation;
			aIBehaviourScoutingLocation.AdditionalDesc = description;
			Events.Gameplay.Scouting.OnLootingSendActor.Invoke(region, segment.name, actor);
			movement.Add(aIBehaviourScoutingLocation);
		}
	}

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
		if (scoutMembersAvailable.Count <= 0)
		{
			IncreaseOrder(scoutTeamLeader);
			return;
		}
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		ActorBuilding buildingOnLoad = playerGameAgent.Actors.FindBuilding("scout_tent");
		int num = GameData.Etc.scouting.base_scout_count_int + Mathf.RoundToInt(buildingOnLoad.GetRoom(0).GetParamMod("scout_team_size"));
		int num2 = Mathf.RoundToInt(scoutTeamLeader.GetParam("ScoutsCount"));
		if (num2 >= num)
		{
			return;
		}
		ActorHuman actorHuman = scoutMembersAvailable[0];
		scoutMembersAvailable.Remove(actorHuman);
		actorHuman.KillActor();
		scoutTeamLeader.SetParamModifier("ScoutsCount", num2 + 1);
	}

	private void IncreaseOrder(ActorHuman scoutTeamLeader)
	{
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		ActorBuilding buildingOnLoad = playerGameAgent.Actors.FindBuilding("scout_tent");
		int num = GameData.Etc.scouting.base_scout_count_int + Mathf.RoundToInt(buildingOnLoad.GetRoom(0).GetParamMod("scout_team_size"));
		int num2 = Mathf.RoundToInt(scoutTeamLeader.GetParam("ScoutsCount"));
		int num3 = Mathf.RoundToInt(scoutTeamLeader.GetParam("AwaitingCount"));
		int num4 = num - num2 - num3;
		int orderFor = GetOrderFor(scoutTeamLeader);
		if (orderFor < num4)
		{
			_currentOrders[scoutTeamLeader] = orderFor + 1;
		}
	}

	private void DecreaseOrder(ActorHuman scoutTeamLeader)
	{
		int orderFor = GetOrderFor(scoutTeamLeader);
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
		int num = orderFor * singleScoutOrderCost;
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		if (playerGameAgent.Resources["hiring_pts"] < (double)num)
		{
			return;
		}
		playerGameAgent.Resources["hiring_pts"] -= num;
		TrainController.CallToGivePersonel(orderFor, num, GameData.Units.scout_member_t1.id_no_tier, scoutTeamLeader.ToStringShort());
		int num2 = Mathf.RoundToInt(scoutTeamLeader.GetParam("AwaitingCount"));
		scoutTeamLeader.SetParamModifier("AwaitingCount", num2 + orderFor);
		_currentOrders[scoutTeamLeader] = 0;
	}

	public void CancelOrder(ActorHuman scoutTeamLeader)
	{
		_currentOrders[scoutTeamLeader] = 0;
	}

	public void RemoveMemberFromScoutTeam(ActorHuman scoutTeamLeader)
	{
		if (GetOrderFor(scoutTeamLeader) > 0)
		{
			DecreaseOrder(scoutTeamLeader);
			return;
		}
		int num = Mathf.RoundToInt(scoutTeamLeader.GetParam("AwaitingCount"));
		if (num > 0)
		{
			scoutTeamLeader.SetParamModifier("AwaitingCount", num - 1);
			return;
		}
		int num2 = Mathf.RoundToInt(scoutTeamLeader.GetParam("ScoutsCount"));
		if (num2 <= 0)
		{
			return;
		}
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		ActorHuman actorHuman = playerGameAgent.Actors.CreateRandomActor(GameData.Units.scout_member_t1.id_no_tier);
		ScoutsTent.Holder.ActorEnter(actorHuman, SlotType.Worker);
		scoutMembersAvailable.Add(actorHuman);
		scoutTeamLeader.SetParamModifier("ScoutsCount", num2 - 1);
	}

	public void AddDogToScoutTeam(ActorHuman scoutTeamLeader)
	{
		int num = Mathf.RoundToInt(scoutTeamLeader.GetParam("DogsCount"));
		if (num >= GameData.Etc.scouting.max_dog_count_int)
		{
			return;
		}
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		if (!(playerGameAgent.Resources["dogs"] <= 0.0))
		{
			scoutTeamLeader.SetParamModifier("DogsCount", num + 1);
			playerGameAgent.Resources["dogs"] -= 1.0;
			Events.Gameplay.Scouting.OnTeamDogsCountChanged.Invoke(arg1: true, scoutTeamLeader);
		}
	}

	public void RemoveDogFromScoutTeam(ActorHuman scoutTeamLeader)
	{
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
		int num = Mathf.RoundToInt(scoutTeamLeader.GetParam("DogsCount"));
		if (num > 0)
		{
			scoutTeamLeader.SetParamModifier("DogsCount", num - 1);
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
		bool flag = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_t1.id_no_tier);
		bool flag2 = actorHuman != null && actorHuman.IsJob(GameData.Units.scout_member_t1.id_no_tier);
		if (flag)
		{
			scoutsWaiting.Add(actorHuman);
		}
		else if (flag2)
		{
			scoutMembersAvailable.Add(actorHuman);
		}
		base.OnAddTarget(target);
		ActorSideDataScout sideData = target.GetSideData<ActorSideDataScout>();
		if (sideData && sideData.CurrentSegment != null)
		{
			return;
		}
		OrderActor(BehaviourType.LeaveEnterHolder, target, null, ScoutsTent);
	}

	protected override void OnRemoveTarget(Actor target)
	{
		base.OnRemoveTarget(target);
		scoutsWaiting.Remove(target as ActorHuman);
		scoutMembersAvailable.Remove(target as ActorHuman);
	}

	public void StartRelieveSoldier(ActorHuman actor)
	{
		scoutsWaiting.Remove(actor);
	}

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
		PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent;
		int num = int.Parse(container["MissionsCount"]);
		int num2 = int.Parse(container["MovementCount"]);
		int num3 = int.Parse(container["ScoutsWaiting"]);
		int num4 = int.Parse(container["ScoutMembersAvailable"]);
		for (int i = 0; i < num; i++)
		{
			AIBehaviourScout item = playerGameAgent.Orders.FindBehaviourByID(int.Parse(container[$"Mission{i}"])) as AIBehaviourScout;
			missions.Add(item);
		}
		for (int j = 0; j < num2; j++)
		{
			AIBehaviourScoutingLocation item2 = playerGameAgent.Orders.FindBehaviourByID(int.Parse(container[$"Movement{j}"])) as AIBehaviourScoutingLocation;
			movement.Add(item2);
		}
		for (int k = 0; k < num3; k++)
		{
			scoutsWaiting.Add(playerGameAgent.Actors.FindActorByIndex(int.Parse(container[$"ScoutWaiting{k}"])) as ActorHuman);
		}
		for (int l = 0; l < num4; l++)
		{
			scoutMembersAvailable.Add(playerGameAgent.Actors.FindActorByIndex(int.Parse(container[$"ScoutMembersAvailable{l}"])) as ActorHuman);
		}
	}
}
