/*
 * Base panel for a selected building. It activates when the player selects a building of
 * buildingType, or one accepted by IsBuildingCompatible, and deactivates when that building is
 * deselected or dies. While active it follows holder entries, task assignments, new AI behaviours,
 * and idle or dying occupants, and turns each into a queued refresh that LateUpdate fires once
 * after 0.1 s. Game time is blocked while the panel is shown, and which subviews are offered
 * depends on whether the building is built. The select listener is attached only while the panel
 * is inactive: it is added in Initialize and swapped off and on by OnActivate and OnDeactivate.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class HUDBuildingView : HUDView
	{
		[SerializeField] protected string buildingType;

		[SerializeField] private HUDView unbuiltSubview;

		/// <summary>
		/// Countdown in seconds to a queued refresh; a positive value means one is pending, and -1
		/// means none.
		/// </summary>
		private float _queueRefresh;

		/// <summary>
		/// True while the activation listeners are attached; it prevents subscribing twice.
		/// </summary>
		private bool _eventsToggled;

		public ActorBuilding Building { get; private set; }

		/// <summary>
		/// An unbuilt building opens on its unbuilt subview; otherwise the panel opens on the room
		/// selection's active subselection.
		/// </summary>
		protected override int DefaultSubView
		{
			get
			{
				if (!Building.IsBuilt)
				{
					return GetSubViewIndex(unbuiltSubview);
				}
				return Building.Selection.GetActiveSubselection();
			}
		}

		public override void Initialize()
		{
			base.Initialize();
			_eventsToggled = false;
			Events.Player.Selection.OnSelect += OnActorSelected;
		}

		private void OnEnable()
		{
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			Events.Player.Selection.OnSelect -= OnActorSelected;
			Events.Player.Selection.OnDeselect -= OnActorDeselected;
			Events.Actors.States.OnDeath -= OnActorDeath;
			Events.ActorsHolder.OnEnter -= OnHolderStateChange;
			Events.Player.Controls.OnAssignTask -= OnAssignTask;
		}

		private void LateUpdate()
		{
			// Each queued event resets the countdown to 0.1 s, so a burst of events produces a
			// single Refresh 0.1 s after the last one.
			if (_queueRefresh > 0f)
			{
				_queueRefresh -= Time.deltaTime;
				if (_queueRefresh <= 0f)
				{
					_queueRefresh = -1f;
					Refresh();
				}
			}
		}

		protected override void OnActivate()
		{
			if (_eventsToggled)
			{
				return;
			}
			_eventsToggled = true;
			Events.ActorsHolder.OnEnter += OnHolderStateChange;
			Events.ActorsHolder.Slot.OnEnter += OnHolderStateChange;
			Events.Player.Selection.OnDeselect += OnActorDeselected;
			Events.Actors.States.OnDeath += OnActorDeath;
			Events.Player.Controls.OnAssignTask += OnAssignTask;
			Events.Player.Controls.OnAIBehaviourCreated += OnBehaviourCreated;
			Events.Actors.States.OnBecomeIdle += OnActorBecomeIdle;
			// Selection no longer activates this panel while it is already active; OnDeactivate
			// reattaches the listener.
			Events.Player.Selection.OnSelect -= OnActorSelected;
		}

		protected override void OnDeactivate()
		{
			if (_eventsToggled)
			{
				_eventsToggled = false;
				Events.Player.Selection.OnSelect += OnActorSelected;
				Events.Player.Selection.OnDeselect -= OnActorDeselected;
				Events.Actors.States.OnDeath -= OnActorDeath;
				Events.ActorsHolder.OnEnter -= OnHolderStateChange;
				Events.ActorsHolder.Slot.OnEnter -= OnHolderStateChange;
				Events.Player.Controls.OnAssignTask -= OnAssignTask;
				Events.Player.Controls.OnAIBehaviourCreated -= OnBehaviourCreated;
				Events.Actors.States.OnBecomeIdle -= OnActorBecomeIdle;
			}
		}

		protected override void PostActivate()
		{
			// Keyed by this type so that PostDeactivate lifts the same block.
			GameSpeedManager.BlockTime(typeof(HUDBuildingView));
		}

		protected override void PostDeactivate()
		{
			GameSpeedManager.UndoBlock(typeof(HUDBuildingView));
		}

		public override void OnBecomeCurrent()
		{
			base.OnBecomeCurrent();
			// Sends false while this panel is current and true once it stops being current.
			Base.Events.Generic.UI.OnToggleBuildingView.Invoke(arg0: false);
		}

		public override void OnStopBeingCurrent()
		{
			base.OnStopBeingCurrent();
			Base.Events.Generic.UI.OnToggleBuildingView.Invoke(arg0: true);
		}

		protected override void OnRefresh()
		{
		}

		/// <summary>
		/// A refusal from the base always wins. An unbuilt building allows only the unbuilt
		/// subview. Subviews with a negative index or an index at or past mainSubViews are always
		/// allowed, and the rest are decided by the building's selection.
		/// </summary>
		protected override bool IsSubviewAvailable(HUDView subview)
		{
			if (!base.IsSubviewAvailable(subview))
			{
				return false;
			}
			if (!Building.IsBuilt)
			{
				return subview == unbuiltSubview;
			}
			int subViewIndex = GetSubViewIndex(subview);
			if (subViewIndex < 0)
			{
				return true;
			}
			if (subViewIndex >= mainSubViews)
			{
				return true;
			}
			return Building.Selection.IsSubselectionAvailable(subViewIndex);
		}

		/// <summary>
		/// Repairs a room for half its build cost; for example, a cost of 40 in some resource is
		/// charged as 20. Nothing happens if a repair task already exists for the room, the room is
		/// Removed, or the player cannot pay. The pooled cost dictionary is returned on both exit
		/// paths.
		/// </summary>
		public void OnRepairClick(string roomName)
		{
			PlayerHuman playerHuman = PlayersManager.FindPlayerAgent<PlayerHuman>();
			BuildingRoom buildingRoom = playerHuman.Actors.FindBuildingRoom(roomName);
			if (playerHuman.Workers.OnTaskExist(buildingRoom, "repair") || buildingRoom.DamageState == BuildingDamageState.Removed)
			{
				return;
			}
			string[] build_cost_cell = GameData.Buildings[buildingRoom.BuildingIDTier].build_cost_cell;
			Dictionary<string, double> fromGenericPool = ObjectPool.GetFromGenericPool<Dictionary<string, double>>();
			foreach (KeyValuePair<string, double> item in PlayerResourcesContainer.DecodeResourceCosts(build_cost_cell))
			{
				fromGenericPool.Add(item.Key, item.Value / 2.0);
			}
			if (!playerHuman.Resources.HasSufficient(fromGenericPool))
			{
				ObjectPool.ReturnToGenericPool(fromGenericPool);
				return;
			}
			playerHuman.Resources.Spend(fromGenericPool);
			ObjectPool.ReturnToGenericPool(fromGenericPool);
			buildingRoom.RepairDamage();
		}

		private void OnActorSelected(ISelectable selected)
		{
			ActorBuilding actorBuilding = selected as ActorBuilding;
			if (actorBuilding == null)
			{
				return;
			}
			// A blank buildingType or a type mismatch falls back to IsBuildingCompatible, which
			// returns false unless overridden.
			if (string.IsNullOrEmpty(buildingType) || !actorBuilding.IsType(buildingType))
			{
				if (!IsBuildingCompatible(actorBuilding))
				{
					return;
				}
			}
			Building = actorBuilding;
			// Room 0 is selected before Activate, so the panel opens on the first room.
			actorBuilding.SelectRoom(0);
			Activate();
		}

		private void OnActorDeselected(ISelectable selected)
		{
			ActorBuilding actorBuilding = selected as ActorBuilding;
			if (actorBuilding == null)
			{
				return;
			}
			if (string.IsNullOrEmpty(buildingType) || !actorBuilding.IsType(buildingType))
			{
				if (!IsBuildingCompatible(actorBuilding))
				{
					return;
				}
			}
			Deactivate();
		}

		protected virtual bool IsBuildingCompatible(ActorBuilding building)
		{
			return false;
		}

		protected virtual bool IsDamageStateCompatible(BuildingDamageState state)
		{
			// Every damage state except Damaged counts as compatible unless overridden.
			return state != BuildingDamageState.Damaged;
		}

		private void OnHolderStateChange(ActorHolder holder, ActorHuman actor)
		{
			// Only changes to this building's own holder queue a refresh.
			if (!(Building == null) && !(Building.Holder != holder))
			{
				QueueRefresh();
			}
		}

		protected virtual void OnAssignTask()
		{
			QueueRefresh();
		}

		private void OnBehaviourCreated(AIBehaviour behaviour)
		{
			if (behaviour.AnyActorWithinBuilding(Building))
			{
				QueueRefresh();
			}
		}

		private void OnActorBecomeIdle(Actor actor)
		{
			if (actor is ActorHuman actorHuman && actorHuman.ActorContaining == Building)
			{
				QueueRefresh();
			}
		}

		private void OnActorDeath(Actor actor, bool dispose)
		{
			// The building's own death closes the panel; the death of a human inside it only
			// queues a refresh.
			if (actor == Building)
			{
				Deactivate();
			}
			else if (actor is ActorHuman actorHuman && !(Building == null) && actorHuman.ActorContaining == Building)
			{
				QueueRefresh();
			}
		}

		protected void QueueRefresh()
		{
			_queueRefresh = 0.1f;
		}
	}
}
