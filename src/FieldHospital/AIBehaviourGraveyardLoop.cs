/*
 * Runs a cemetery building: it records player-owned deaths, marks bodies that enter the cemetery
 * as waiting, and buries them one at a time while assigned medics are inside. Part_Loop drives it:
 * Update calls Tick each frame to start or advance a funeral, and RareUpdate handles idling, shift
 * energy loss and TimerLoop's notifications. The funeral state in CurrentlyBuried and
 * PromileProgress is saved and restored. The _anyWaitingForBurial flag is set on entry and
 * refreshed from GraveyardData after each burial. OnFire subscribes the death, enter and
 * assignment events, and OnDispose removes the same subscriptions.
 */
using System.Collections.Generic;

namespace FieldHospital
{
	public class AIBehaviourGraveyardLoop : AIBehaviourWorkerBuildingBase, Base.ICommunicateCallback
	{
		/// <summary>
		/// Counts RareUpdate calls in TimerLoop and is reset to zero once it reaches IdleTime.
		/// </summary>
		private float timeCounter;
		/// <summary>
		/// One counter shared by every civilian_male inside, so each of them adds 1 to it per rare
		/// update.
		/// </summary>
		private float stoneTimeCounter;
		private const int DeadBodiesCountToNotify = 10;
		/// <summary>
		/// Cached copy of GraveyardData.AnyWaitingForBurial, so Tick only fetches bodies when a
		/// burial may be pending.
		/// </summary>
		private bool _anyWaitingForBurial;
		/// <summary>
		/// Medics assigned to "cemetery", rebuilt by FetchWorkers; on a fresh start it stays empty
		/// until the first cemetery assignment change.
		/// </summary>
		private List<ActorHuman> _assignedToGraveyard = new();

		public ActorHuman CurrentlyBuried { get; private set; }
		private ActorSideDataGraveyard GraveyardData => Building.GetSideData<ActorSideDataGraveyard>();
		public override BehaviourType Type => BehaviourType.GraveyardLoop;
		public override int ListingPriority => 1000;

		protected override ActorBuilding Building => actors.Count == 0? null : actors[0] as ActorBuilding;
		/// <summary>
		/// Re-rolled on every read, so each comparison against it uses a new threshold from 30 to
		/// 59.
		/// </summary>
		protected override int IdleTime => UnityEngine.Random.Range(30, 60);
		protected override bool WorkerWithBehaviourCompatible => true;

		public bool FuneralHappening => CurrentlyBuried != null;

		/// <summary>
		/// Burial progress in thousandths: a funeral ends at 1000, and -1 means none is running.
		/// </summary>
		public float PromileProgress { get; private set; }

		public AIBehaviourGraveyardLoop() => AddPart(new Part_Loop());
		public void OnCallback(string marker) { }
		public Base.CallbackParam Param { get; private set; }

		protected override bool IsConsideredWorker(ActorHuman human) => human.Health > 0 && !human.HasState("cadaver");
		protected override bool ShouldBeIdling(ActorHuman human) => human.HasState("cadaver")? false : !FuneralHappening;

		protected override bool OnFire()
		{
			base.OnFire();

			// A saved game restores progress through ApplyCustomSerializationData, so only a fresh
			// start resets it; after a load, the cached flag and worker list are rebuilt instead.
			if(!Base.GameSave.LoadPending)
				PromileProgress = -1;
			else
			{
				_anyWaitingForBurial = GraveyardData.AnyWaitingForBurial;
				FetchWorkers();
			}

			// add events
			Events.Actors.States.OnDeath += OnActorDeath;
			Events.ActorsHolder.OnEnter.Subscribe(Building.Holder, OnEnterCemetery);
			Events.Actors.States.OnAssignmentChange.Subscribe("cemetery", OnCemeteryAssignmentChanged);
			return true;
		}

		protected override void OnDispose()
		{
			base.OnDispose();

			// remove events
			Events.Actors.States.OnDeath -= OnActorDeath;
			Events.ActorsHolder.OnEnter.Unsubscribe(Building.Holder, OnEnterCemetery);
			Events.Actors.States.OnAssignmentChange.Unsubscribe("cemetery", OnCemeteryAssignmentChanged);
			CurrentlyBuried = null;
		}

		private void OnCemeteryAssignmentChanged(string a) => FetchWorkers();

		/// <summary>
		/// A civilian is moved out once the shared counter reaches IdleTime, with at most one per
		/// call. Medics on shift lose energy at the graveyard rate during a funeral and at the
		/// waiting rate otherwise.
		/// </summary>
		protected override void ShiftRareUpdate()
		{
			ActorHuman move = null;
			foreach(ActorHuman human in _workersInside)
			{
				if(human.IsJob("civilian_male"))
				{
					stoneTimeCounter += 1;
					if(stoneTimeCounter >= IdleTime)
					{
						stoneTimeCounter = 0;
						move = human;
					}
				}
				else if(human.IsJob("medic"))
				{
					ActorSideDataWorker msd = human.GetSideData<ActorSideDataWorker>();
					if(msd == null || !msd.IsOnShift())
						continue;

					// apply loss of energy, higher during a funeral
					float shift = FuneralHappening? Base.GameData.Shifts.job_graveyard.enegy_loss_float : Base.GameData.Shifts.job_waiting.enegy_loss_float;
					float consider = ShiftTraitConflictModifier(human);
					human.ChangeStat(ActorStatType.Energy, (int)(-shift * consider * Actor.STAT_RESOLUTION));
				}
			}

			// The chosen civilian is moved only after the loop over _workersInside has finished.
			if(move == null) return;
			(Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Civilians.MoveToFromAnyPlace(move);
		}

		/// <summary>
		/// Halves the number of assigned medics inside with integer division, so 1 inside gives 0
		/// and 3 inside give 1; a funeral needs at least two medics present.
		/// </summary>
		private int CountWorkersInside()
		{
			int count = 0;
			foreach(ActorHuman actor in _assignedToGraveyard)
				if(actor.ActorContaining == Building)
					count++;
			return count / 2;
		}

		private void FetchWorkers()
		{
			_assignedToGraveyard.Clear();
			(Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.GetAllActorsAssignedToBuilding(ref _assignedToGraveyard, "cemetery", "medic");
		}

		/// <summary>
		/// The loop stops at the first assigned medic found inside any cemetery. The
		/// exhausted-medics prompt is therefore issued only when no counted medic is inside a
		/// cemetery and every assigned medic is completely exhausted. It runs on every rare update,
		/// not only when the timer elapses.
		/// </summary>
		private void CheckWorkersEnergyStates()
		{
			if(_assignedToGraveyard.Count == 0)
				return;

			// count how many are too tired to work
			int exhaused = 0;
			foreach(ActorHuman human in _assignedToGraveyard)
			{
				if(human.ActorContaining != null && human.ActorContaining is ActorBuilding bu && bu.IsType("cemetery"))
					break;
				if(human.HasState("completely_exhausted"))
					exhaused++;
			}

			if(exhaused == _assignedToGraveyard.Count)
			{
				Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.MedicsExhaustedCemetery).Create();
				Base.Events.Generic.Communicate.OnIssue.Invoke(this);
				return;
			}
		}

		/// <summary>
		/// With 1 available it adds 25 per unit of TimeFlowDeltaTime, and with 2 or more it adds
		/// 40. At 40, a funeral reaches 1000 after 25 units of time flow.
		/// </summary>
		private void Tick()
		{
			int available = CountWorkersInside();

			// we are serving
			if(FuneralHappening)
			{
				if(available == 0)
					return;

				float funeralRate = 0;
				if(available == 1)
					funeralRate = 25;
				else if(available >= 2)
					funeralRate = 40;

				if(Base.DebugConsole.GetCheat("snap") > 0)
					funeralRate *= 100;

				// gather progress
				funeralRate *= DayTimeController.TimeFlowDeltaTime;
				PromileProgress += funeralRate;

				if(PromileProgress >= 1000)
				{
					// The body is marked buried, taken out of the holder and then disposed.
					// Progress and CurrentlyBuried are cleared so the next Tick can pick a new
					// body.
					GraveyardData.MarkDeceasedAsBuried(CurrentlyBuried);
					Building.Holder.ActorLeave(CurrentlyBuried, true);
					CurrentlyBuried.DisposeActor();
					PromileProgress = -1;
					CurrentlyBuried = null;

					// we check if there are anymore bodies
					List<ActorHuman> deadBodies = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
					// Counts the remaining bodies in Dead slots; the bury task for room 0 is
					// completed only when none are left.
					Building.Holder.FetchActorsInsideWithJob("", ref deadBodies, SlotType.Dead, true);
					if(deadBodies.Count == 0)
						Events.Gameplay.Workers.OnTaskCompleted.Invoke(Building.GetRoom(0), "bury", null);

					AwardExperienceToWorkers();
					Base.ObjectPool.ReturnToGenericPool(deadBodies);
					_anyWaitingForBurial = GraveyardData.AnyWaitingForBurial;
				}
			}
			else
			{
				// not serving, lets check if anyone requested a buriel
				if(_anyWaitingForBurial)
				{
					// Takes only the first body in a Dead slot and starts it at progress 0. If no
					// medics are available, it also raises a bury task for room 0. With no bodies,
					// nothing starts and the flag is refreshed.
					List<ActorHuman> deadBodies = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
					Building.Holder.FetchActorsInsideWithJob("", ref deadBodies, SlotType.Dead, true);
					foreach(ActorHuman dead in deadBodies)
					{
						CurrentlyBuried = dead;
						PromileProgress = 0;
						if(available != 0)
							break;

						// tell the graveyard room that we have something to be done
						Events.Gameplay.Workers.OnTaskCreated.Invoke(Building.GetRoom(0), "bury", null);
						break;
					}

					Base.ObjectPool.ReturnToGenericPool(deadBodies);
					_anyWaitingForBurial = GraveyardData.AnyWaitingForBurial;
				}
			}
		}

		/// <summary>
		/// Every IdleTime rare updates, it warns when bodies exist but no medics are available. It
		/// warns of too few medics when more than 10 bodies are present and medic slots are still
		/// open.
		/// </summary>
		private void TimerLoop()
		{
			CheckWorkersEnergyStates();

			// we try to determine how much time has passed
			timeCounter += 1;

			if(timeCounter < IdleTime)
				return;

			// restart the timer
			timeCounter = 0;
			int available = CountWorkersInside();
			int countSlots = Building.Holder.GetAvailableSlotsCount("medic", true);

			// fetch dead for notification purposes
			List<ActorHuman> deadBodies = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			Building.Holder.FetchActorsInsideWithJob("", ref deadBodies, SlotType.Dead, false);

			// check if there is enough workers
			if(available == 0 && deadBodies.Count > 0)
			{
				// emit an event
				Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.NoMedicsCemetery).Create();
				Base.Events.Generic.Communicate.OnIssue.Invoke(this);
			}
			else if(available > 0 && deadBodies.Count > DeadBodiesCountToNotify && countSlots > 0)
			{
				// emit an event
				Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.NotEnoughMedicsCemetery).Create();
				Base.Events.Generic.Communicate.OnIssue.Invoke(this);
			}

			Base.ObjectPool.ReturnToGenericPool(deadBodies);
		}

		/// <summary>
		/// Only humans owned by player 0 are recorded. They count if they died inside a building
		/// other than the two trench types, or while being carried or operated on.
		/// </summary>
		private void OnActorDeath(Actor actor, bool dispose)
		{
			// are we being disposed because of scene changing? or because he was buried?
			// in any case, we don't care
			if(dispose)
				return;

			// make sure this died in a possible conventional way
			if(actor is not ActorHuman human)
				return;

			// make sure it is player controlled
			if(human.Owner != 0)
				return;

			// was he on a proper hospital building?
			bool fromValid = human.ActorContaining is ActorBuilding bu && bu.TypeNoTier != "ccs_trench_1" && bu.TypeNoTier != "ccs_trench_2";

			// or did he die while being carried or operated
			bool isFrontLine = human.CurrentBehaviour is AIBehaviourCarry or AIBehaviourOperate;
			if(fromValid || isFrontLine)
				GraveyardData.AddDeceased(human);
		}

		/// <summary>
		/// Any human entering the cemetery holder is marked as waiting, and the next Tick with no
		/// funeral running picks a body.
		/// </summary>
		private void OnEnterCemetery(ActorHolder cemetery, ActorHuman human)
		{
			GraveyardData.MarkDeceasedAsWaitingForBurial(human);
			_anyWaitingForBurial = true;
		}

		/// <summary>
		/// The key is spelled "CurrentlyBurried" here and in ApplyCustomSerializationData, so both
		/// must change together.
		/// </summary>
		protected override void GetCustomSerializationData(Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);

			if(CurrentlyBuried)
				container["CurrentlyBurried"] = CurrentlyBuried.Index.ToString();

			container["PromileProgress"] = Base.SerializationHelper.SerializeFloat(PromileProgress);
		}

		protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
		{
			/// READ OTHER DATA FIRST
			base.ApplyCustomSerializationData(container);

			if(container.TryGetValue("CurrentlyBurried", out string deceased))
				CurrentlyBuried = SerializationHelperFH.FindActorOfAnyOwner(int.Parse(deceased)) as ActorHuman;

			// The indexer throws KeyNotFoundException if the save has no "PromileProgress" entry.
			PromileProgress = Base.SerializationHelper.DeserializeFloat(container["PromileProgress"]);
		}

		/// <summary>
		/// Gives 1 job_graveyard experience to each worker inside that has worker side data, once
		/// per completed burial.
		/// </summary>
		private void AwardExperienceToWorkers()
		{
			foreach(ActorHuman actor in _workersInside)
			{
				ActorSideDataWorker workerData = actor.GetSideData<ActorSideDataWorker>();
				if(workerData == null)
					continue;

				// give xp
				workerData.AwardExperience("job_graveyard", "", 1);
			}
		}

		/// <summary>
		/// IsFinished always returns false, so the loop runs until the behaviour is disposed.
		/// </summary>
		private class Part_Loop : Part<AIBehaviourGraveyardLoop>
		{
			public override void Fire() => base.Fire();
			public override bool IsFinished() => false;

			public override void RareUpdate()
			{
				Behaviour.IdleWorkersRareUpdate();
				Behaviour.ShiftRareUpdate();
				Behaviour.TimerLoop();
			}

			public override void Update() => Behaviour.Tick();
		}
	}
}
