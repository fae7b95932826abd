using System.Collections.Generic;

namespace FieldHospital
{
	/// <summary>
	/// Hospital-wide loop: idles nurses with nothing to do, drains shift energy, moves cadavers to
	/// the morgue and periodically prompts the player about doctors who are free or waiting.
	/// </summary>
	public class AIBehaviourHospitalLoop : AIBehaviourWorkerBuildingBase, Base.ICommunicateCallback
	{
		private BuildingRoom _morgue;
		private float idleTimer;

		/// <summary>
		/// A morgue counts as available only once it has been found and its tier is not -1.
		/// </summary>
		public bool MorgueAvailable => _morgue != null && _morgue.UpgradeTier > -1;

		public AIBehaviourHospitalLoop() => AddPart(new Part_Loop());
		public override BehaviourType Type => BehaviourType.HospitalLoop;
		protected override ActorBuilding Building => actors[0] as ActorBuilding;
		/// <summary>
		/// This is read on every TimerLoop check, so the threshold is redrawn each time, from 30 to
		/// 59 rare updates, because the int Range excludes the upper bound.
		/// </summary>
		protected override int IdleTime => UnityEngine.Random.Range(30, 60);

		protected override bool ShouldBeIdling(ActorHuman human)
		{
			// A person who is wounded is never idled.
			if(human.GetFirstHealableState() != null)
				return false;

			// we want to idle nurses with no reason to work
			return human.IsJob("nurse") && Building.Holder.CountActorsInside(null, SlotType.Patient) == 0;
		}

		public void OnCallback(string marker) { }
		public Base.CallbackParam Param { get; private set; }

		/// <summary>
		/// Wounded staff are not treated as workers until nothing healable remains on them.
		/// </summary>
		protected override bool IsConsideredWorker(ActorHuman human) => human.GetFirstHealableState() == null && (human.IsJob("doctor") || human.IsJob("nurse"));
		protected override bool OnFire()
		{
			base.OnFire();
			// The morgue is assigned only here, so it is looked up once each time the behaviour
			// fires.
			_morgue = Building.FindRoom("morgue", true);
			return true;
		}
		protected override void OnDispose()
		{
			base.OnDispose();
			_morgue = null;
		}

		protected override void ShiftRareUpdate()
		{
			// if any doctor is doing surgery, skip this
			if(AnyOperationsHappening())
				return;

			// apply shift energy end to people inside
			foreach(ActorHuman human in _workersInside)
			{
				// Doctors are skipped, so only the other workers lose shift energy here.
				if(human.IsJob("doctor"))
					continue;

				ActorSideDataWorker msd = human.GetSideData<ActorSideDataWorker>();
				if(msd == null || !msd.IsOnShift())
					continue;

				// apply shift
				float consider = ShiftTraitConflictModifier(human);
				// Energy is scaled by STAT_RESOLUTION. For example, a loss of 0.5 with a modifier
				// of 1 and a resolution of 100 removes 50 per rare update. The int cast truncates.
				human.ChangeStat(ActorStatType.Energy, -(int)(Base.GameData.Shifts.job_waiting.enegy_loss_float * consider * Actor.STAT_RESOLUTION));
			}
		}

        private bool AnyOperationsHappening()
        {
			// if any doctor is doing surgery, skip this
			foreach(ActorHuman human in _workersInside)
				if(human.IsJob("doctor") && human.HasBehaviourOfType(BehaviourType.Operate))
					return true;

			return false;
        }

		private class Part_Loop : Part<AIBehaviourHospitalLoop>
		{
			public override void Fire() => base.Fire();
			public override bool IsFinished() => false;

			public override void RareUpdate()
			{
				Behaviour.IdleWorkersRareUpdate();
				Behaviour.ShiftRareUpdate();
				TimerLoop();

				if(!Behaviour.MorgueAvailable)
					return;

				// check if anyone died and needs to go to morgue
				int countAllowed = Behaviour._morgue.CountSlotsCapacity("", SlotType.Dead);
				if(countAllowed == 0)
					return;

				// lets go through the whole hospital and find cadavers that are not inside morgue
				List<ActorHuman> humans = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
				Behaviour.Building.Holder.FetchAllActorsInside(ref humans);
				foreach(ActorHuman human in humans)
				{
					if(!human.HasState("cadaver"))
						continue;
					// A cadaver already in a Dead slot has been placed and is left alone.
					if(Behaviour.Building.Holder.GetActorsSlot(human).Type == SlotType.Dead)
						continue;

					// move him
					HolderSlot empty = Behaviour._morgue.FindSlotForActor(human, SlotType.Dead, false, "", true);
					// Stop as soon as the morgue reports no slot.
					if(empty == null)
						break;
					empty.Holder.ActorEnter(human, empty, false);
					if(--countAllowed == 0)
						break;
				}

				// The pooled list has to go back on every path, and nothing returns early between
				// fetching and here.
				Base.ObjectPool.ReturnToGenericPool(humans);
			}

			private void TimerLoop()
			{
				// count the time so we can determine how much has passed
				Behaviour.idleTimer += 1;
				if(Behaviour.idleTimer <= Behaviour.IdleTime)
					return;
				Behaviour.idleTimer = 0;

				// grab player
				PlayerGameAgent player = Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

				// try to find admission building
				ActorBuilding admissionTent = player.Actors.FindBuilding("admission_tent");
				if(!admissionTent)
					return;

				// here we store the statistics we are going to gather
				List<ActorHuman> patients = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
				admissionTent.Holder.FetchActorsInsideWithJob(null, ref patients, SlotType.Patient, true);
				int readyPatients = 0;
				int waitingDoctors = 0;
				string lastWaitingDoctorName = "";

				foreach(ActorHuman human in patients)
				{
					// count the ones ready for operation  
					if((int)human.GetParam("ready_for_operation") == 0)
						readyPatients++;

					// DoctorToOperate holds the actor index plus one, so 0 means no doctor. For
					// example, 4 gives index 3.
					int doctorIndex = (int)human.GetParam("DoctorToOperate") - 1;
					if(doctorIndex > 0)
					{
						// find doctor reference
						ActorHuman targetDoctor = player.Actors.FindActorByIndex(doctorIndex, true) as ActorHuman;
						if(targetDoctor != null && !AIBehaviourOperate.CanOperate(human, targetDoctor))
						{
							// count doctor waiting
							string temp = targetDoctor.ToStringShort();
							// Only back-to-back repeats are merged. The same doctor appearing
							// again after a different one is counted twice.
							if(temp != lastWaitingDoctorName)
							{
								waitingDoctors++;
								lastWaitingDoctorName = temp;
							}
						}
					}
				}

				// count actors with overflow
				int countMampara = admissionTent.Holder.CountActorsInside("", SlotType.HolderCapacityOverflow, true);

				// now we need to count:
				// 1) how many doctors are free
				// 2) how many doctors were idle for a while and went to rest
				// 3) those doctors resting are well rested

				// if nobody is ready, nobody is waiting for operation
				if(readyPatients == 0)
				{
					// Return patients before leaving; the doctors list has not been taken yet.
					Base.ObjectPool.ReturnToGenericPool(patients);
					return;
				}

				int freeDoctors = 0;
				string lastFreeDoctorShort = "";
				string lastFreeDoctorVeryShort = "";
				List<ActorHuman> doctors = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
				player.Actors.GetAllActorsWithJob("doctor", ref doctors);
				foreach(ActorHuman doctor in doctors)
				{
					// here we check if doctor is in hospital or lodgings
					bool isResting;
					if(doctor.ActorContaining != null && doctor.ActorContaining is ActorBuilding bu)
						isResting = bu.TypeNoTier == Base.GameData.Buildings.staff_lodging_t1.id_no_tier;
					else
						isResting = false;

					// here we check how rested the doctor is
					bool isWellRested = IsWellRested(doctor);

					// check the number of patients the doctor is scheduled to operate along other doctors
					int chosenBy = 0;
					foreach(ActorHuman patient in patients)
					{
						// This uses the same plus-one encoding as DoctorToOperate above.
						if((int)(patient.GetParam("DoctorToOperate") - 1f) == doctor.Index)
							chosenBy++;
						// Counting stops at six, which is the point where a doctor no longer
						// counts as free.
						if(chosenBy >= 6)
							break;
					}

					// check if this doctor is free
					if(isResting && isWellRested && chosenBy < 6)
					{
						freeDoctors++;
						lastFreeDoctorShort = doctor.ToStringShort();
						lastFreeDoctorVeryShort = doctor.ToStringVeryShort();
					}
				}

				// remove lists from pool
				Base.ObjectPool.ReturnToGenericPool(patients);

				// format so we can print amounts
				string mamparas = (readyPatients + countMampara).ToString();

				// if there are waiting doctors and ready for operation people but no medicine, notify
				if(waitingDoctors > 0 && freeDoctors > 0)
				{
					// Only the exact one-waiting, one-free case names the doctor. Every other mix
					// uses the plural prompt.
					if(waitingDoctors == 1 && freeDoctors == 1)
						Behaviour.Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.DoctorWaitingNoMedicine, lastWaitingDoctorName).Create();
					else
						Behaviour.Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.DoctorsWaitingNoMedicine).Create();
					// This behaviour is passed as the callback, and the prompt is read from Param,
					// which is set just before.
					Base.Events.Generic.Communicate.OnIssue.Invoke(Behaviour);
				}

				// check if there are free doctors
				else if(freeDoctors > 0)
				{
					if(freeDoctors == 1)
						Behaviour.Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.DoctorWaiting, lastFreeDoctorShort, lastFreeDoctorVeryShort, mamparas).Create();
					else
						Behaviour.Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.DoctorsWaiting, freeDoctors.ToString(), mamparas).Create();
					Base.Events.Generic.Communicate.OnIssue.Invoke(Behaviour);
				}

				// remove list from pool
				Base.ObjectPool.ReturnToGenericPool(doctors);
			}

			/// <summary>
			/// Energy is stored scaled by STAT_RESOLUTION, so this compares against 9 whole points.
			/// </summary>
			private bool IsWellRested(ActorHuman doctor) => doctor.Energy / Actor.STAT_RESOLUTION >= 9;

			public override void Update()
			{

			}
		}
	}
}
