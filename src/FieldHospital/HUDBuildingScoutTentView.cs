/*
 * Shows one mission element per scout of player 0, and on the action input switches the camera to
 * the "GlobalMap" custom state. While active it listens for actor spawns and rebuilds the list
 * when a scout appears; OnRefresh rebuilds it unconditionally.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
	public class HUDBuildingScoutTentView : HUDView
	{
		[SerializeField] private List<HUDMissionElement> hudMissionList;

		protected override void OnActivate()
		{
			Events.Actors.States.OnSpawn += RefreshList;
		}

		protected override void OnRefresh()
		{
			RefreshList();
        }

		/// <summary>
		/// A null actor, as passed from OnRefresh, always rebuilds the list. A spawned actor
		/// rebuilds it only if it is a human with the "scout" job.
		/// </summary>
		private void RefreshList(Actor actor = null)
		{
			if (actor != null)
			{
				ActorHuman actorHuman = actor as ActorHuman;
				if (actorHuman == null)
				{
					return;
				}
				if (!actorHuman.IsJob("scout"))
				{
					return;
				}
			}
			UpdateMissions();
		}

		private void UpdateMissions()
		{
			_ = MonoSingleton<GlobalMapManager>.Instance.AllMissions;
			PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			List<ActorHuman> fromGenericPool = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			playerGameAgent.Actors.GetAllActorsWithJob("scout", ref fromGenericPool);
			// All elements are hidden first, so only the scouts found in this pass stay visible.
			foreach (HUDMissionElement hudMission in hudMissionList)
			{
				hudMission.gameObject.SetActive(value: false);
			}
			int i = 0;
			for (int count = fromGenericPool.Count; i < count; i++)
			{
				ActorBuilding actorBuilding = fromGenericPool[i].ActorContaining as ActorBuilding;
				// A scout is listed unless it is inside a "staff_lodging" building. The element
				// slot and the number i + 1 follow the scout's position in the list, so a skipped
				// scout leaves its slot hidden.
				if (!(actorBuilding != null) || actorBuilding.TypeNoTier != "staff_lodging")
				{
					hudMissionList[i].gameObject.SetActive(value: true);
					hudMissionList[i].Initialize(fromGenericPool[i], i + 1);
				}
			}
		}

		protected override void OnDeactivate()
		{
			Events.Actors.States.OnSpawn -= RefreshList;
		}

		public override void OnAction(InputAction.CallbackContext context)
		{
			base.OnAction(context);
			GoInside();
		}

		public void GoInside()
		{
			RTSCamera.ToggleCustomState("GlobalMap");
		}
	}
}
