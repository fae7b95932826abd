/*
 * Runs the train station as a permanent behaviour that reacts to train events by spawning
 * temporary helper actors under player slot 2 and walking each one through a small state machine
 * until it is removed. Purchased resources spawn an engineer who carries a box from a train cart
 * to the warehouse. Arriving wounded spawn a medic pair who carry the patient to the wounded
 * holder. Purchased personnel are handed to player 0 and moved off the train. Each spawn marks its
 * track as waiting. TickDummyActors, run on every RareUpdate, advances the helpers and clears a
 * track's waiting flag once it has no helpers left or its timer runs out.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class AIBehaviourTrainStation : AIBehaviour
	{
		public AIBehaviourTrainStation()
		{
			this.AddPart(new AIBehaviourTrainStation.Part_TrainStation());
		}

		/// <summary>
		/// Looks up player 0's warehouse room on first use and caches it. A null result is not
		/// cached, so the lookup repeats on each access until a warehouse exists.
		/// </summary>
		public BuildingRoom Warehouse
		{
			get
			{
				if (this._warehouse != null)
				{
					return this._warehouse;
				}
				PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
				this._warehouse = playerGameAgent.Actors.FindBuildingRoom(GameData.Buildings.warehouse_t1.id_no_tier, true, null);
				return this._warehouse;
			}
		}

		public override BehaviourType Type
		{
			get
			{
				return BehaviourType.TrainStation;
			}
		}

		protected override AIBehaviour.MainActorType MainActorImportanceType
		{
			get
			{
				return AIBehaviour.MainActorType.AnyImportant;
			}
		}

		/// <summary>
		/// Every spawned helper belongs to this agent, and the helpers' movement orders are issued
		/// through its Orders. On load, saved actors are looked up in it by index.
		/// </summary>
		private static PlayerGameAgent Dummy
		{
			get
			{
				return PlayersManager.GetPlayerAgent(2) as PlayerGameAgent;
			}
		}

		protected override void OnDispose()
		{
		}

		protected override bool OnFire()
		{
			return true;
		}

		/// <summary>
		/// Writes six keys for each tracked helper, numbered from 0 in the dictionary's enumeration
		/// order, then DummyCount and the two waiting timers. ApplyCustomSerializationData reads
		/// the same key names back, so any rename must be made in both methods.
		/// </summary>
		protected override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			int dummyIndex = 0;
			foreach (Actor actor in this.dummyData.Keys)
			{
				container[string.Format("DummyActor{0}", dummyIndex)] = actor.Index.ToString();
				container[string.Format("DummyState{0}", dummyIndex)] = ((int)this.dummyData[actor].State).ToString();
				container[string.Format("DummyTracks{0}", dummyIndex)] = this.dummyData[actor].Tracks.ToString();
				container[string.Format("DummyPositionX{0}", dummyIndex)] = SerializationHelper.SerializeFloat(this.dummyData[actor].InitialPosition.x);
				container[string.Format("DummyPositionY{0}", dummyIndex)] = SerializationHelper.SerializeFloat(this.dummyData[actor].InitialPosition.y);
				container[string.Format("DummyPositionZ{0}", dummyIndex)] = SerializationHelper.SerializeFloat(this.dummyData[actor].InitialPosition.z);
				dummyIndex++;
			}
			container["DummyCount"] = dummyIndex.ToString();
			container["WestTimeWaiting"] = this.actualWaitingTimeWest.ToString();
			container["EastTimeWaiting"] = this.actualWaitingTimeEast.ToString();
		}

		protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			int dummyCount = int.Parse(container["DummyCount"]);
			for (int i = 0; i < dummyCount; i++)
			{
				ActorHuman actorHuman = Dummy.Actors.FindActorByIndex(int.Parse(container[string.Format("DummyActor{0}", i)]), false) as ActorHuman;
				ActorBoxCarrier boxCarrier = actorHuman.GetComponent<ActorBoxCarrier>();
				AIBehaviourTrainStation.DummyState state = (AIBehaviourTrainStation.DummyState)int.Parse(container[string.Format("DummyState{0}", i)]);
				// Idle and MovingToUnloadLocation come before the other states in the enum, so
				// this restores the carried-box visual only for helpers that had not yet
				// delivered. The test depends on the enum's declared order.
				if (boxCarrier && state <= AIBehaviourTrainStation.DummyState.MovingToUnloadLocation)
				{
					boxCarrier.SetState(true);
				}
				int tracks = int.Parse(container[string.Format("DummyTracks{0}", i)]);
				Vector3 initialPosition = new Vector3(SerializationHelper.DeserializeFloat(container[string.Format("DummyPositionX{0}", i)]), SerializationHelper.DeserializeFloat(container[string.Format("DummyPositionY{0}", i)]), SerializationHelper.DeserializeFloat(container[string.Format("DummyPositionZ{0}", i)]));
				this.dummyData[actorHuman] = new AIBehaviourTrainStation.DummyData(state, tracks, initialPosition);
				this.actualWaitingTimeWest = int.Parse(container["WestTimeWaiting"]);
				this.actualWaitingTimeEast = int.Parse(container["EastTimeWaiting"]);
			}
		}

		private const int TrainNavmeshDistance = 6;

		private const float maxWaitingTime = 180f;

		private BuildingRoom _warehouse;

		/// <summary>
		/// These timers count RareUpdate ticks during which the track still has helpers, not
		/// seconds. They are reset to 0 whenever their track is released.
		/// </summary>
		private float actualWaitingTimeEast;

		private float actualWaitingTimeWest;

		/// <summary>
		/// Holds one state entry for each helper this behaviour spawned. Entries are added and
		/// removed together with the helper's place in the base actors list, which TickDummyActors
		/// indexes into this dictionary.
		/// </summary>
		private readonly Dictionary<Actor, AIBehaviourTrainStation.DummyData> dummyData = new Dictionary<Actor, AIBehaviourTrainStation.DummyData>();

		/// <summary>
		/// This is the behaviour's only part. Because IsFinished always returns false, the station
		/// logic runs until the behaviour is disposed.
		/// </summary>
		private class Part_TrainStation : AIBehaviour.Part<AIBehaviourTrainStation>
		{
			public override void Fire()
			{
				base.Fire();
				// The four train events subscribed here are unsubscribed in Dispose with the same
				// handler methods.
				Events.Gameplay.Train.OnResourceBought.Subscribe(new Action<string, int, int>(this.OnResourceBought));
				Events.Gameplay.Train.OnPersonelActorBought.Subscribe(new Action<ActorHuman, int>(this.OnPersonnelBought));
				Events.Gameplay.Train.OnWoundedActorCome.Subscribe(new Action<Actor, int>(this.OnWoundedCame));
				Events.Gameplay.Train.OnEmptyTrainArrived.Subscribe(new Action<int>(this.OnEmptyCame));
			}

			public override bool IsFinished()
			{
				return false;
			}

			public override void RareUpdate()
			{
				this.TickDummyActors();
			}

			public override void Update()
			{
			}

			public override void Dispose()
			{
				base.Dispose();
				Events.Gameplay.Train.OnResourceBought.Unsubscribe(new Action<string, int, int>(this.OnResourceBought));
				Events.Gameplay.Train.OnPersonelActorBought.Unsubscribe(new Action<ActorHuman, int>(this.OnPersonnelBought));
				Events.Gameplay.Train.OnWoundedActorCome.Unsubscribe(new Action<Actor, int>(this.OnWoundedCame));
				Events.Gameplay.Train.OnEmptyTrainArrived.Unsubscribe(new Action<int>(this.OnEmptyCame));
			}

			/// <summary>
			/// Spawns an engineer helper at an empty special slot of a random cart on the buying
			/// track. Nothing happens when player 0 has no warehouse, because the engineer would
			/// have nowhere to carry the box.
			/// </summary>
			private void OnResourceBought(string resource, int count, int track)
			{
				if (base.Behaviour.Warehouse == null)
				{
					return;
				}
				ActorHuman actorHuman = AIBehaviourTrainStation.Dummy.Actors.CreateRandomActor(GameData.Units.engineer_t1.id_no_tier, false, "", null, false, true, -1, true, false);
				actorHuman.BlockVisualAids = true;
				TrainCart trainRandomCart = MonoSingleton<TrainController>.Instance.GetTrainRandomCart(track);
				if (trainRandomCart == null)
				{
					// Falls back to the other track's train, for example track 1 with no cart
					// there uses track 0.
					trainRandomCart = MonoSingleton<TrainController>.Instance.GetTrainRandomCart((track == 0) ? 1 : 0);
				}
				HolderSlot slot = trainRandomCart.Holder.FindEmptySlot(actorHuman, SlotType.Special, null);
				actorHuman.Warp(slot.transform.position);
				Vector3 spawnPosition = actorHuman.transform.position;
				// Adjusts spawnPosition by reference with a search radius of 6, and the engineer
				// is warped there. The result is also saved as the point the engineer later walks
				// back to.
				actorHuman.Movement.SamplePosition(ref spawnPosition, 6f);
				// Holds the train on this track until TickDummyActors releases it.
				MonoSingleton<TrainController>.Instance.SetWaiting(track, true);
				actorHuman.Warp(spawnPosition);
				ActorBoxCarrier boxCarrier = actorHuman.GetComponent<ActorBoxCarrier>();
				if (boxCarrier != null)
				{
					boxCarrier.SetState(true);
				}
				// The helper starts in Idle, so on the next tick it is ordered to the warehouse.
				// Its track decides which timer and release check count it.
				base.Behaviour.dummyData[actorHuman] = new AIBehaviourTrainStation.DummyData(AIBehaviourTrainStation.DummyState.Idle, track, spawnPosition);
				base.Behaviour.actors.Add(actorHuman);
			}

			/// <summary>
			/// Hands a purchased actor to player 0. It leaves its train holder and is ordered to
			/// LerpTo the navmesh point sampled near where it stood. The point is sampled before
			/// ActorLeave, while the actor is still at its train position.
			/// </summary>
			private void OnPersonnelBought(ActorHuman human, int track)
			{
				PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
				Vector3 navmeshPosition = human.transform.position;
				human.Movement.SamplePosition(ref navmeshPosition, 6f);
				human.ActorContaining.Holder.ActorLeave(human, true, default(Vector3));
				playerGameAgent.Orders.CreateBehaviour(BehaviourType.LerpTo, human, null, null, null, (AIBehaviour.BehaviourParam)navmeshPosition, 0);
			}

			/// <summary>
			/// Handles an arriving wounded actor. Patients that are not human, or that are not held
			/// by any container, are ignored.
			/// </summary>
			private void OnWoundedCame(Actor wounded, int track)
			{
				ActorHuman woundedHuman = wounded as ActorHuman;
				if (!woundedHuman || !woundedHuman.ActorContaining)
				{
					return;
				}
				// The patient's current slot is read before any warp, and that slot's position
				// becomes the common start point for the patient and both medics.
				HolderSlot actorsSlot = woundedHuman.ActorContaining.Holder.GetActorsSlot(woundedHuman);
				ActorHolder woundedHolder = MonoSingleton<TrainController>.Instance.woundedHolder;
				// Reserves a patient slot in the train controller's wounded holder as the Carry
				// destination.
				HolderSlot slot = woundedHolder.FindEmptySlot(woundedHuman, SlotType.Patient, null);
				MonoSingleton<TrainController>.Instance.SetWaiting(track, true);
				ActorHuman medic = AIBehaviourTrainStation.Dummy.Actors.CreateRandomActor(GameData.Units.medic_t1.id_no_tier, false, "", null, false, true, -1, true, false);
				// The medic's side data supplies a partner. Both are tracked as separate helpers
				// on the same track.
				ActorHuman partner = medic.GetSideData<ActorSideDataMedicTeam>().Partner;
				medic.BlockVisualAids = true;
				partner.BlockVisualAids = true;
				Vector3 position = actorsSlot.transform.position;
				base.Behaviour.actors.Add(medic);
				base.Behaviour.actors.Add(partner);
				// These pooled lists only pass arguments to the single CreateBehaviour call and
				// are returned to the pool right after it.
				List<Actor> medics = Base.ObjectPool.GetFromGenericPool<List<Actor>>();
				List<Actor> patients = Base.ObjectPool.GetFromGenericPool<List<Actor>>();
				List<Actor> targetBuildings = Base.ObjectPool.GetFromGenericPool<List<Actor>>();
				List<object> targetSlots = Base.ObjectPool.GetFromGenericPool<List<object>>();
				Vector3 startPosition = position;
				woundedHuman.Movement.SamplePosition(ref startPosition, 6f);
				medic.Warp(startPosition);
				partner.Warp(startPosition);
				woundedHuman.Warp(startPosition);
				medic.PurgeBehaviours();
				partner.PurgeBehaviours();
				medics.Add(medic);
				medics.Add(partner);
				patients.Add(woundedHuman);
				targetBuildings.Add(woundedHolder.Building);
				targetSlots.Add(slot);
				// Both medics start at MovingToUnloadLocation because Carry already moves them.
				// Once it ends and they are idle, the next tick sends them back to startPosition.
				base.Behaviour.dummyData[medic] = new AIBehaviourTrainStation.DummyData(AIBehaviourTrainStation.DummyState.MovingToUnloadLocation, track, startPosition);
				base.Behaviour.dummyData[partner] = new AIBehaviourTrainStation.DummyData(AIBehaviourTrainStation.DummyState.MovingToUnloadLocation, track, startPosition);
				AIBehaviourTrainStation.Dummy.Orders.CreateBehaviour(BehaviourType.Carry, medics, patients, targetBuildings, targetSlots, null, 0);
				Base.ObjectPool.ReturnToGenericPool<List<Actor>>(medics);
				Base.ObjectPool.ReturnToGenericPool<List<Actor>>(patients);
				Base.ObjectPool.ReturnToGenericPool<List<Actor>>(targetBuildings);
				Base.ObjectPool.ReturnToGenericPool<List<object>>(targetSlots);
			}

			/// <summary>
			/// An empty train spawns no helpers, so its track stops waiting at once.
			/// </summary>
			private void OnEmptyCame(int track)
			{
				MonoSingleton<TrainController>.Instance.SetWaiting(track, false);
			}

			/// <summary>
			/// Advances every helper by at most one state per call and notes which tracks still
			/// have helpers. It then releases each track that has no helpers or whose waiting timer
			/// has run out. It returns early while the train controller or either holder is
			/// missing.
			/// </summary>
			private void TickDummyActors()
			{
				bool hasEastDummies = false;
				bool hasWestDummies = false;
				ActorHolder personnelHolder = (MonoSingleton<TrainController>.Instance != null) ? MonoSingleton<TrainController>.Instance.personelHolder : null;
				ActorHolder woundedHolder = (MonoSingleton<TrainController>.Instance != null) ? MonoSingleton<TrainController>.Instance.woundedHolder : null;
				if (personnelHolder == null)
				{
					return;
				}
				if (woundedHolder == null)
				{
					return;
				}
				// Iterates backwards because the InTrain case removes the current actor from the
				// list.
				for (int i = base.Behaviour.actors.Count - 1; i >= 0; i--)
				{
					ActorHuman actorHuman = base.Behaviour.actors[i] as ActorHuman;
					if (actorHuman != null)
					{
						if (base.Behaviour.dummyData[actorHuman].Tracks == 0)
						{
							hasWestDummies = true;
						}
						if (base.Behaviour.dummyData[actorHuman].Tracks == 1)
						{
							hasEastDummies = true;
						}
					}
					// A helper advances only when idle, meaning its previous order has finished.
					if (!(actorHuman == null) && actorHuman.IsIdle)
					{
						AIBehaviourTrainStation.DummyData dummyData = base.Behaviour.dummyData[actorHuman];
						switch (base.Behaviour.dummyData[actorHuman].State)
						{
						case AIBehaviourTrainStation.DummyState.Idle:
							if (!actorHuman.IsIdle)
							{
								return;
							}
							// Only engineers make the warehouse trip. Helpers with any other job
							// that reach Idle skip straight to ReturningToTrain.
							if (actorHuman.JobNoTier == GameData.Units.engineer_t1.id_no_tier)
							{
								AIBehaviourTrainStation.Dummy.Orders.CreateBehaviour(BehaviourType.LeaveEnterHolder, actorHuman, null, this.Behaviour.Warehouse.Building, null, default(AIBehaviour.BehaviourParam), 0);
								base.Behaviour.dummyData[actorHuman] = new AIBehaviourTrainStation.DummyData(AIBehaviourTrainStation.DummyState.MovingToUnloadLocation, dummyData.Tracks, dummyData.InitialPosition);
							}
							else
							{
								base.Behaviour.dummyData[actorHuman] = new AIBehaviourTrainStation.DummyData(AIBehaviourTrainStation.DummyState.ReturningToTrain, dummyData.Tracks, dummyData.InitialPosition);
							}
							break;
						case AIBehaviourTrainStation.DummyState.MovingToUnloadLocation:
						{
							if (!actorHuman.IsIdle)
							{
								return;
							}
							ActorBoxCarrier boxCarrier = actorHuman.GetComponent<ActorBoxCarrier>();
							if (boxCarrier != null)
							{
								boxCarrier.SetState(false);
							}
							if (actorHuman.ActorContaining != null)
							{
								actorHuman.ActorContaining.Holder.ActorLeave(actorHuman, true, default(Vector3));
							}
							// Drops the box visual, leaves any building holder, and walks back to
							// the saved spawn point.
							AIBehaviourTrainStation.Dummy.Orders.CreateBehaviour(BehaviourType.MoveTo, actorHuman, null, null, null, (AIBehaviour.BehaviourParam)dummyData.InitialPosition, 0);
							base.Behaviour.dummyData[actorHuman] = new AIBehaviourTrainStation.DummyData(AIBehaviourTrainStation.DummyState.ReturningToTrain, dummyData.Tracks, dummyData.InitialPosition);
							break;
						}
						case AIBehaviourTrainStation.DummyState.ReturningToTrain:
							if (!actorHuman.IsIdle)
							{
								return;
							}
							base.Behaviour.dummyData[actorHuman] = new AIBehaviourTrainStation.DummyData(AIBehaviourTrainStation.DummyState.InTrain, dummyData.Tracks, dummyData.InitialPosition);
							break;
						case AIBehaviourTrainStation.DummyState.InTrain:
							if (!actorHuman.IsIdle)
							{
								return;
							}
							// On the tick after it arrives back, the helper is forgotten and
							// killed.
							base.Behaviour.dummyData.Remove(actorHuman);
							base.Behaviour.actors.Remove(actorHuman);
							actorHuman.KillActor(true);
							break;
						default:
							throw new ArgumentOutOfRangeException();
						}
					}
				}
				// A track is released either when CanBeSentBack finds no helper on it, or after
				// more than 180 ticks with helpers on it. In the timed case, its remaining helpers
				// are killed by ClearActors. Track 1's timer is the east one and track 0's is the
				// west one.
				if (this.CanBeSentBack(1) || this.CheckWaitingTimer(hasEastDummies, ref base.Behaviour.actualWaitingTimeEast))
				{
					base.Behaviour.actualWaitingTimeEast = 0f;
					this.ClearActors(1);
					MonoSingleton<TrainController>.Instance.SetWaiting(1, false);
				}
				if (this.CanBeSentBack(0) || this.CheckWaitingTimer(hasWestDummies, ref base.Behaviour.actualWaitingTimeWest))
				{
					base.Behaviour.actualWaitingTimeWest = 0f;
					this.ClearActors(0);
					MonoSingleton<TrainController>.Instance.SetWaiting(0, false);
				}
			}

			/// <summary>
			/// Returns true when no tracked actor belongs to trackId, including when there are no
			/// actors at all.
			/// </summary>
			private bool CanBeSentBack(int trackId)
			{
				foreach (Actor actor in base.Behaviour.actors)
				{
					if (base.Behaviour.dummyData.ContainsKey(actor) && base.Behaviour.dummyData[actor].Tracks == trackId)
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Walks the actors list backwards, forgets each helper on trackId and kills it.
			/// ClearBehaviour is called repeatedly until the actor reports idle before KillActor
			/// runs.
			/// </summary>
			private void ClearActors(int trackId)
			{
				int actorIndex = base.Behaviour.actors.Count - 1;
				while (actorIndex > 0)
				{
					Actor actor = base.Behaviour.actors[actorIndex];
					if (!object.ReferenceEquals(actor, null) && base.Behaviour.dummyData.ContainsKey(actor) && base.Behaviour.dummyData[actor].Tracks == trackId)
					{
						base.Behaviour.dummyData.Remove(actor);
						while (!actor.IsIdle)
						{
							actor.ClearBehaviour();
						}
						actor.KillActor(true);
						base.Behaviour.actors.RemoveAt(actorIndex);
					}
					actorIndex--;
				}
			}

			/// <summary>
			/// Adds 1 to the timer only when isTick is true, and reports true once the timer passes
			/// 180, resetting it to 0. For example, a timer at 180 becomes 181, which exceeds 180,
			/// so it returns true and the timer is reset.
			/// </summary>
			private bool CheckWaitingTimer(bool isTick, ref float timer)
			{
				if (!isTick)
				{
					return false;
				}
				timer += 1f;
				if (timer > 180f)
				{
					timer = 0f;
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// TickDummyActors moves helpers through these states in declared order. The numeric values
		/// are what gets saved, and the load code compares against them.
		/// </summary>
		private enum DummyState
		{
			Idle,
			MovingToUnloadLocation,
			ReturningToTrain,
			InTrain
		}

		/// <summary>
		/// Entries are immutable, so each transition replaces the whole entry and keeps the track
		/// and initial position.
		/// </summary>
		private struct DummyData
		{
			public DummyData(AIBehaviourTrainStation.DummyState state, int tracks, Vector3 initialPosition)
			{
				this.State = state;
				this.Tracks = tracks;
				this.InitialPosition = initialPosition;
			}

			public AIBehaviourTrainStation.DummyState State { get; }

			public int Tracks { get; }

			public Vector3 InitialPosition { get; }
		}
	}
}
