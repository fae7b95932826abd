/*
 * Lists up to five of the first player's rehab patients as pooled HUDRehabElement rows. The list
 * is rebuilt on enable and whenever an actor enters or leaves the holder of the building behind
 * the parent view. Candidates are actors in the rehab state whose building, or the building they
 * are walking to, is any rehab tent, not only the one shown. A counter shows how many candidates
 * lie past the first five. The candidate list is borrowed from the generic pool for each refresh
 * and handed back at its end.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class HUDRehabList : MonoBehaviour
	{
		[SerializeField] HUDView		parentBuildingView;

		[SerializeField] string					elementPool;
		[SerializeField] Transform				content;
		[SerializeField] TMPro.TMP_Text counter;

		const int								MaxPatientListCount = 5;
		
		List<HUDRehabElement>					hudPatientList;

		StringBuilder							_builder;

		ActorBuilding Building
		{
			get => this.parentBuildingView.SubParent == null ? null : (parentBuildingView.SubParent as HUDBuildingCommonView).Building;
		}

		void Awake()
		{
			this.hudPatientList = new List<HUDRehabElement>();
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
			for (int i = this.hudPatientList.Count - 1; i >= 0; i--)
			{
				ObjectPool.ReturnToPool(this.hudPatientList[i]);
			}
		}

		void OnHolderStateChange(ActorHolder holder, ActorHuman actor)
		{
			if (Building == null || Building.Holder != holder)
			{
				return;
			}
			this.RefreshPatients();
		}

		void RefreshPatients()
		{
			if (PlayersManager.PlayersCount <= 0)
			{
				return;
			}
			// Borrowed list filled by reference; it goes back to the generic pool only at the end
			// of this method.
			List<ActorHuman> tempList = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			(PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.GetAllActorsWithJobAndState("", "rehab", ref tempList);

			// Runs backwards so RemoveAt doesn't shift entries that are not yet checked.
			for (int i = tempList.Count - 1; i >= 0; i--)
			{
				ActorBuilding building = tempList[i].ActorContaining as ActorBuilding;
				if (building == null)
				{
					// An actor between buildings has no container, so the building it is entering
					// or leaving through this behaviour is used instead.
					AIBehaviourLeaveEnterHolder behaviourLeaveEnterHolder = tempList[i].CurrentBehaviour as AIBehaviourLeaveEnterHolder;
					if (behaviourLeaveEnterHolder != null)
					{
						building = behaviourLeaveEnterHolder.Building;
					}
				}
				if (building == null || !building.IsType("rehab_tent"))
				{
					tempList.RemoveAt(i);
				}
			}

			for (int i = this.hudPatientList.Count - 1; i >= 0; i--)
			{
				ObjectPool.ReturnToPool(this.hudPatientList[i]);
			}
			this.hudPatientList.Clear();

			foreach (ActorHuman actor in tempList)
			{
				// A candidate whose rehab state is not an ActorStateRehab gets no row but stays in
				// tempList and counts toward the overflow.
				if (actor.GetState("rehab") is ActorStateRehab)
				{
					HUDRehabElement element = ObjectPool.GetFromPool(this.elementPool).GetComponent<HUDRehabElement>();
					element.transform.SetParent(this.content);
					element.Initialize(actor);
        
					this.hudPatientList.Add(element);

					if (this.hudPatientList.Count >= MaxPatientListCount)
					{
						break;
					}
				}
			}

			if (tempList.Count > MaxPatientListCount)
			{
				this.counter.transform.parent.gameObject.SetActive(true);
				// Number of candidates past the first five, e.g. 7 candidates show 2.
				TextUtility.FillIntToStringBuilder(_builder, tempList.Count - MaxPatientListCount, 1, -1, true, ' ');
				this.counter.SetText(_builder);
			}
			else
			{
				this.counter.transform.parent.gameObject.SetActive(false);
			}
			ObjectPool.ReturnToGenericPool<List<ActorHuman>>(tempList);
		}
	}
}
