/*
 * Shows up to five wounded patients of the first player as pooled HUDPatientElement rows under
 * content, ordered by how soon each would die. A patient is a candidate while sitting in an
 * admission tent and not yet ready for surgery. RefreshPatients rebuilds the whole list on enable
 * and whenever an actor enters or leaves the holder of the building behind the parent view. A row
 * is only made for a candidate inside that building, in a patient slot or in no slot. A counter
 * shows how many sorted candidates lie past the first five.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class HUDPatientList : MonoBehaviour
	{
		[SerializeField] HUDView			parentBuildingView;

		[SerializeField] string					elementPool;
		[SerializeField] Transform				content;

		[SerializeField] TMPro.TMP_Text			counter;

		const int								MaxPatientListCount = 5;
		private List<HUDPatientElement>			hudPatientList;

		/// <summary>
		/// Candidates paired with their estimated seconds to death, refilled and sorted on each
		/// refresh; inside RefreshPatients a local of the same name holds the player's raw list, so
		/// this field is reached through this.
		/// </summary>
		private List<KeyValuePair<ActorHuman, int>>	woundedList;

		StringBuilder							_builder;
		ActorBuilding Building
		{
			get => parentBuildingView.SubParent == null ? null : (parentBuildingView.SubParent as HUDBuildingCommonView).Building;
		}
		void Awake()
		{
			hudPatientList = new List<HUDPatientElement>();
			woundedList = new List<KeyValuePair<ActorHuman, int>>();
			// Seeded with three characters so each refresh writes the overflow number into the
			// same builder instead of allocating a string.
			_builder		= new StringBuilder(3);
			_builder.Append("+99");
		}

		void OnEnable()
		{
			Events.ActorsHolder.OnEnter		+= OnHolderStateChange;
			Events.ActorsHolder.OnLeave		+= OnHolderStateChange;
			RefreshPatients();
		}

		void OnDisable()
		{
			Events.ActorsHolder.OnEnter		-= OnHolderStateChange;
			Events.ActorsHolder.OnLeave		-= OnHolderStateChange;
		}

		void OnDestroy()
		{
			for (int i = hudPatientList.Count - 1; i >= 0; i--)
			{
				ObjectPool.ReturnToPool(hudPatientList[i]);
			}
		}

		void OnHolderStateChange(ActorHolder holder, ActorHuman actor)
		{
			// The holder events fire for every building; only changes in this building's holder
			// rebuild the list.
			if (Building == null || Building.Holder != holder)
			{
				return;
			}
			RefreshPatients();
		}

		void RefreshPatients()
		{
			if (PlayersManager.PlayersCount <= 0)
			{
				return;
			}
			
			IEnumerable<ActorHuman> woundedList = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).WoundedActors.Container;

			// Every row from the last refresh goes back to the pool before the list is rebuilt, so
			// none stays on screen.
			for (int i = hudPatientList.Count - 1; i >= 0; i--)
			{
				ObjectPool.ReturnToPool(hudPatientList[i]);
			}
			hudPatientList.Clear();
			 
			this.woundedList.Clear();
			foreach (ActorHuman actor in woundedList)
			{
				ActorStateInjury firstHealableState = actor.GetFirstHealableState();
				if (firstHealableState != null)
				{
					ActorBuilding building = actor.ActorContaining as ActorBuilding;
					if (building != null && building.TypeNoTier == "admission_tent" && (int)actor.GetParam("ready_for_operation") == 0)
					{
						// Integer trace: with a depletion of 6 and a resolution of 20 the divisor
						// is 6*20/60 = 2, so Health 120 gives 60.
						int secondsRemainedToDeath = actor.Health / (GameData.Injuries[firstHealableState.StateID].hp_depletion_int * Actor.STAT_RESOLUTION / 60);
						
						this.woundedList.Add(new KeyValuePair<ActorHuman, int>(actor, secondsRemainedToDeath));
					}
				}
			}
			
			// Ascending by seconds left, so the patient closest to death comes first and is kept
			// by the five-row cut below.
			this.woundedList.Sort((pair1, pair2) =>
			{
				return pair1.Value.CompareTo(pair2.Value);
			});
			
			foreach (KeyValuePair<ActorHuman, int> kvp in this.woundedList)
			{
				if (hudPatientList.Count >= MaxPatientListCount)
				{
					break;
				}
				ActorHuman actor = kvp.Key;
				
				Actor actorContaining = actor.ActorContaining;
				// Candidates in another building are passed over without taking a row, but they
				// stay in this.woundedList and so count toward the overflow.
				if (actorContaining != null && actorContaining == Building)
				{
					HolderSlot slot = actorContaining.Holder.GetActorsSlot(actor);
					if (slot == null || slot.Type == SlotType.Patient)
					{
						HUDPatientElement element = ObjectPool.GetFromPool(elementPool).GetComponent<HUDPatientElement>();
						element.transform.SetParent(content);
						element.Initialize(actor);

						hudPatientList.Add(element); 
					}
				}
			}

			if (this.woundedList.Count > MaxPatientListCount)
			{
				counter.transform.parent.gameObject.SetActive(true);
				// Number of sorted candidates past the first five, e.g. 8 candidates show 3.
				TextUtility.FillIntToStringBuilder(_builder, this.woundedList.Count - MaxPatientListCount, 1, -1, true, ' ');
				counter.SetText(_builder);
			}
			else
			{
				counter.transform.parent.gameObject.SetActive(false);
			}
		}
	}
}
