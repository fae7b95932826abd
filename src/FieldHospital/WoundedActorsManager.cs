/*
 * Keeps a list of the player's humans who are unhealthy or in rehab, maintained entirely by
 * game-event handlers that the constructor subscribes and Dispose unsubscribes. A human joins when
 * a state change shows it unhealthy or in rehab, and leaves when it recovers, is disposed,
 * finishes rehab, or enters a cemetery after dying. An admission fate decision re-sorts the list
 * by descending operation priority. Each add, remove or re-sort fires the wounded list refresh
 * event so listeners can redraw. Dispose nulls the list after which the manager should not be
 * used.
 */
using System.Collections.Generic;

namespace FieldHospital
{
	public class WoundedActorsManager
	{
		private List<ActorHuman> _wounded;
		private PlayerGameAgent _player;
		private WoundedActorsPriorityComparer _comparer;

		public IEnumerable<ActorHuman> Container => _wounded;

		public WoundedActorsManager(PlayerGameAgent player)
		{
			_player = player;
			// Initial capacity only; the list grows past 200 if needed.
			_wounded = new List<ActorHuman>(200);
			_comparer = new WoundedActorsPriorityComparer();
			
			Events.Actors.States.OnDispose += OnActorDispose;
			Events.Actors.States.OnStatesChanged += OnActorStatesChange;
			Events.ActorsHolder.OnEnter += OnActorEnterHolder;
			Events.Gameplay.Wounded.OnFateDecided += OnWoundedFateDecided;
			Events.Gameplay.Wounded.OnRehabFinished += OnRehabFinished;
			Events.Building.Upgrade.OnFinish += OnWardUpgradeFinish;
			Events.Actors.States.OnDeath += OnDeath;
		}

		public void Dispose()
		{
			_wounded = null;
		    Events.Actors.States.OnDispose -= OnActorDispose;
		    Events.Actors.States.OnStatesChanged -= OnActorStatesChange;
		    Events.ActorsHolder.OnEnter -= OnActorEnterHolder;
		    Events.Gameplay.Wounded.OnFateDecided -= OnWoundedFateDecided;
		    Events.Gameplay.Wounded.OnRehabFinished -= OnRehabFinished;
            Events.Building.Upgrade.OnFinish -= OnWardUpgradeFinish;
            Events.Actors.States.OnDeath -= OnDeath;
        }

		public bool AnyWoundedRequireDecision()
		{
			return GetFirstWoundedForDecision() != null;
		}

		/// <summary>
		/// Scans in list order, so after a sort by priority the highest-priority identified, idle
		/// patient not yet marked ready for operation is returned first.
		/// </summary>
		public ActorHuman GetFirstWoundedForDecision()
		{
			foreach (var wounded in _wounded)
			{
				if ((int)wounded.GetParam("wound_identified") == 1 && 
				    wounded.IsIdle && 
				    (int)wounded.GetParam("ready_for_operation") == 0)
				{
					return wounded;
				}
			}
			return null;
		}

		/// <summary>
		/// Handles only humans already tracked; living ones get paperwork in admission tents, dead
		/// ones leave the list once placed in a cemetery.
		/// </summary>
		private void OnActorEnterHolder(ActorHolder holder, ActorHuman human)
		{
			if (!_wounded.Contains(human))
				return;

			var building = holder.Actor as ActorBuilding;

			if (human.Health > 0)
			{
				if(building != null && ActorBuilding.IsTypeCompatible(building.Type, "admission_tent"))
					RefreshWoundedFileInformations(human, holder.Building);


				// A flagged human that is now inside the house volume has its flag cleared, so
				// listeners are told to refresh.
				if (human.GetParam("dontCarry") != 0 && RefreshDontCarryFlag(human) == false)
				{
					Events.Gameplay.Wounded.OnListRefresh.Invoke();
				}
			}
			else
			{
				if(building == null)
					return;

				if(building.IsType("cemetery"))
					RemoveFromList(human);
			}
		}

        /// <summary>
        /// Sorts higher operation_priority first; priorities 1, 3, 2 become 3, 2, 1, and List.Sort
        /// may reorder equal priorities.
        /// </summary>
        private class WoundedActorsPriorityComparer : IComparer<ActorHuman>
        {
            public int Compare(ActorHuman x, ActorHuman y)
            {
                var prX = (int)x.GetParam("operation_priority");
                var prY = (int)y.GetParam("operation_priority");
                if (prX > prY)
                    return -1;
                if (prY > prX)
                    return 1;
                return 0;
            }
        }

		void OnActorDispose(Actor actor)
		{
			if (actor.Owner != _player.Index)
				return;

			if (actor is ActorHuman)
				RemoveFromList(actor as ActorHuman);
		}

		void OnActorStatesChange(Actor actor)
		{
			if (actor.Owner != _player.Index)
				return;

			var human = actor as ActorHuman;
			// Returns when the actor is not a human.
			if (!human)
				return;

			// Any tracked human who is neither unhealthy nor in rehab is dropped; everyone else is
			// added, which is a no-op if already present.
			if (!human.UnhealthyOrInRehab)
			{
				RemoveFromList(human);
				return;
			}

			AddToList(human);
		}

		private void OnRehabFinished(ActorHuman actor)
		{
			if (actor.Owner != _player.Index)
				return;

			RemoveFromList(actor);
		}

		void OnWoundedFateDecided(string building)
		{
			if (building != "admission")
				return;
			
            _wounded.Sort(_comparer);
			RefreshList();
		}

		void OnDeath(Actor actor, bool dispose)
		{
			var actorHuman = actor as ActorHuman;

			if (ReferenceEquals(actorHuman, null))
				return;

			if (!_wounded.Contains(actorHuman))
				return;

			// The parameter holds the doctor's index plus one, so a stored 3 looks up actor index
			// 2.
			int docId = (int)actorHuman.GetParam("DoctorToOperate") - 1;

			var doc = _player.Actors.FindActorByIndex(docId, true) as ActorHuman;
			if (doc == null)
				return;

			// Only doctors whose rest marker is set have their countdown reduced.
			if (doc.GetParam("restMarkerSet") < 0.1f)
				return;

			int operationsToRest = (int)doc.GetParam("operationsTillRest");


			// A patient dying still counts as one operation toward the doctor's rest, e.g. 4
			// becomes 3.
			doc.SetParamModifier("operationsTillRest", operationsToRest-1);
		}

		private void RefreshList()
		{
			Events.Gameplay.Wounded.OnListRefresh.Invoke();
		}

		/// <summary>
		/// Duplicates are ignored; a new entry starts unidentified and has its carry flag computed
		/// from its current position.
		/// </summary>
		void AddToList(ActorHuman human)
		{
			if (_wounded.Contains(human))
				return;
			
            _wounded.Add(human);
            human.SetParamModifier("wound_identified", 0);
            RefreshDontCarryFlag(human);
            RefreshList();
		}

		void RemoveFromList(ActorHuman human)
		{
			if (!_wounded.Contains(human))
				return;
			
            _wounded.Remove(human);
            RefreshList();
		}

		/// <summary>
		/// Marks humans outside the house volume as not to be carried and returns that flag.
		/// </summary>
		bool RefreshDontCarryFlag(ActorHuman human)
		{
			bool dontCarry = !_player.Actors.IsActorWithinHouseVolume(human);
			human.SetParamModifier("dontCarry", dontCarry ? 1 : 0);
			return dontCarry;
		}
		
		/// <summary>
		/// Assigns a file number from the building's counter only once, when the patient has none;
		/// the arrival date is overwritten on every entry.
		/// </summary>
		private void RefreshWoundedFileInformations(ActorHuman human, ActorBuilding building)
		{
			if (human.GetParam("patient_file_number") <= 0)
			{
				building.ChangeParamModifer("next_card_number", 1);
				human.SetParamModifier("patient_file_number", building.GetParam("next_card_number"));
			}
			
			human.SetParamModifier("arrive_to_ccs_date", DayTimeController.FullDate);
		}
		
		/// <summary>
		/// Only the two listed ward upgrades trigger this pass.
		/// </summary>
		public void OnWardUpgradeFinish(IWorkerTaskTarget workerTaskTarget, string type)
		{
			if (type != "hospital_chemical_ward_t1" && type != "hospital_psychological_ward_t1")
		        return;
			
			foreach (var wounded in _wounded)
			{
				if(!wounded.IsIdle)
					return;
				
				// A patient already assigned to an existing doctor has both the ready flag and the
				// doctor assignment cleared.
				if (wounded.GetParam("ready_for_operation") >= 0.5f)
				{
					int doctorNumber = (int) wounded.GetParam("DoctorToOperate") - 1;
					var doc = _player.Actors.FindActorByIndex(doctorNumber, true) as ActorHuman;
					if (doc != null)
					{
						wounded.SetParamModifier("ready_for_operation", 0);
						wounded.SetParamModifier("DoctorToOperate", 0);
					}
				}
			}
		}
	}
}
