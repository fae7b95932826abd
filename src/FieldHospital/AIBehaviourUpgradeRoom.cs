/*
 * Runs a room upgrade in three parts. The workers first wait until one of them is inside the
 * target building, then upgrade progress grows each frame until it reaches 100 percent, and
 * finally the construction is completed. TaskType, read from the second parameter, selects which
 * upgrade progresses. Save and load append the room and task type back into parameters in that
 * order.
 */
using System;
using Base;

namespace FieldHospital
{
	public class AIBehaviourUpgradeRoom : AIBehaviourEngineeringTaskBase
	{
		public override BehaviourType Type
		{
			get
			{
				return BehaviourType.UpgradeRoom;
			}
		}

		protected override AIBehaviour.MainActorType MainActorImportanceType
		{
			get
			{
				return AIBehaviour.MainActorType.AnyImportant;
			}
		}

		public override string TaskType
		{
			get
			{
				// Returns null when fewer than two parameters were given, and OnFire then refuses
				// to start.
				if (this.parameters.Count >= 2)
				{
					return this.parameters[1] as string;
				}
				return null;
			}
		}

		public AIBehaviourUpgradeRoom()
		{
			this.AddPart(new AIBehaviourUpgradeRoom.Part_MoveToConstruction());
			this.AddPart(new AIBehaviourUpgradeRoom.Part_ConstructLoop());
			this.AddPart(new AIBehaviourUpgradeRoom.Part_FinishConstruction());
		}

		protected override bool OnFire()
		{
			PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			// Caches room 0 of player 0's engineering_depot building. OnDispose clears the cached
			// room.
			this._engiDepot = playerHuman.Actors.FindBuilding("engineering_depot", "", 0).GetRoom(0, false);
			// The behaviour starts only when a non-empty task type is present.
			return !string.IsNullOrEmpty(this.TaskType);
		}

		protected override void OnDispose()
		{
			this._engiDepot = null;
		}

		protected override void GetCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			container["Room"] = SerializationHelperFH.SerializeBuildingRoom(this.Room);
			container["TaskType"] = this.TaskType;
		}

		protected override void ApplyCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			this.parameters.Add(SerializationHelperFH.DeserializeBuildingRoom(container["Room"]));
			this.parameters.Add(container["TaskType"]);
			// Restores the repairing visual after load without replaying the start sound.
			this.SetRoomState(false);
		}

		/// <summary>
		/// Marks the room as repairing and, by default, plays the upgrade start sound.
		/// </summary>
		public void SetRoomState(bool playSound = true)
		{
			base.Building.SetRoomVisualState(this.Room, BuildingEffectState.Repairing);
			if (playSound)
			{
				SceneAudioManager.Play2DSound("FB_Upgrade_Start");
			}
		}

		private BuildingRoom _engiDepot;

		private class Part_MoveToConstruction : AIBehaviour.Part<AIBehaviourUpgradeRoom>
		{
			public override void Fire()
			{
				base.Fire();
				if (Base.DebugConsole.GetCheat("forceisstronk") > 0)
				{
					// With the forceisstronk cheat set, this part completes at once without
					// waiting for anyone to arrive.
					base.Behaviour.SetRoomState(base.Behaviour.Worker);
					base.AutoComplete = true;
					return;
				}
			}

			/// <summary>
			/// Finishes as soon as any actor's container is the target building, and switches the
			/// room visual at that moment.
			/// </summary>
			public override bool IsFinished()
			{
				foreach (ActorHuman actorHuman in base.Behaviour.actors)
				{
					if (actorHuman.ActorContaining == base.Behaviour.Building)
					{
						base.Behaviour.SetRoomState(actorHuman);
						return true;
					}
				}
				return false;
			}

			public override void RareUpdate()
			{
			}

			public override void Update()
			{
			}
		}

		private class Part_ConstructLoop : AIBehaviour.Part<AIBehaviourUpgradeRoom>
		{
			public override void Fire()
			{
				base.Fire();
				base.Behaviour.TryProcessArrivalVO();
			}

			public override void Dispose()
			{
				base.Dispose();
				// Skips the visual reset when there are no players.
				if (Base.PlayersManager.PlayersCount == 0)
				{
					return;
				}
				base.Behaviour.Building.TrySetRoomVisualState(base.Behaviour.Room, BuildingEffectState.None);
			}

			public override bool IsFinished()
			{
				// Construction continues until GetUpgradeProgressPercent for this task reaches 1.
				return base.Behaviour.Room.GetUpgradeProgressPercent(base.Behaviour.TaskType) >= 1f;
			}

			/// <summary>
			/// Drains the energy loss for construct shifts from stat 1 of each human whose current
			/// behaviour is a room upgrade. The loss is scaled to stat resolution.
			/// </summary>
			public override void RareUpdate()
			{
				for (int i = base.Behaviour.actors.Count - 1; i >= 0; i--)
				{
					Actor actor = base.Behaviour.actors[i];
					ActorHuman actorHuman = actor as ActorHuman;
					if (actorHuman != null && actor.CurrentBehaviour is AIBehaviourUpgradeRoom)
					{
						actorHuman.ChangeStat(1, -(int)(GameData.Shifts.job_construct.enegy_loss_float * Actor.STAT_RESOLUTION), false, false);
					}
				}
			}

			/// <summary>
			/// Progress per frame equals the time-flow delta multiplied by the room's building
			/// progress modifier for the current workers. It is skipped while time is stopped, and
			/// the bobdabuilder cheat multiplies it by 600.
			/// </summary>
			public override void Update()
			{
				float progressDelta = DayTimeController.TimeFlowDeltaTime;
				if (UnityEngine.Mathf.Approximately(progressDelta, 0f))
				{
					return;
				}
				progressDelta *= base.Behaviour.Room.GetBuildingProgressMod(base.Behaviour.actors, base.Behaviour, true, true, 1f);
				if (Base.DebugConsole.GetCheat("bobdabuilder") != 0)
				{
					progressDelta *= 600f;
				}
				base.Behaviour.Room.IncreaseConstructionProgress(base.Behaviour.TaskType, progressDelta);
			}
		}

		private class Part_FinishConstruction : AIBehaviour.Part<AIBehaviourUpgradeRoom>
		{
			public override void Fire()
			{
				base.Fire();
				// Completes the upgrade and plays the end sound. IsFinished returns true, so this
				// part lasts a single step.
				base.Behaviour.Room.FinishConstruction(base.Behaviour.TaskType, false);
				SceneAudioManager.Play2DSound("FB_Upgrade_End");
			}

			public override bool IsFinished()
			{
				return true;
			}

			public override void RareUpdate()
			{
			}

			public override void Update()
			{
			}
		}
	}
}
