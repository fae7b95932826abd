/*
 * Lists the rehab tent's patients as cards, shows a bed counter and opens detailsView when a card
 * is acted on. The whole list is rebuilt on Activate. It is also rebuilt when a non-healthy human
 * enters or leaves a holder, when player 0 gets an identify-wounded behaviour, and when a rehab
 * finishes. These event subscriptions exist only between OnActivate and OnDeactivate.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital;

public class HUDRehabPatientsSubview : HUDCardView
{
	[SerializeField]
	private HUDRehabPatientDetails detailsView;

	[SerializeField]
	private TMP_Text counterBeds;

	private StringBuilder _bedBuilder;

	/// <summary>
	/// The building comes from SubParent, so this subview only works under a HUDBuildingView.
	/// </summary>
	private ActorBuilding RehabTent => (SubParent as HUDBuildingView).Building;

	private void Awake()
	{
		_bedBuilder = new StringBuilder(5);
		_bedBuilder.Append("00/00");
	}

	public override void Activate()
	{
		base.Activate();
		RefreshPatientsList();
	}

	protected override void OnActivate()
	{
		base.OnActivate();
		Events.Player.Controls.OnAIBehaviourCreated += OnBehaviourAssigned;
		Events.ActorsHolder.OnEnter += OnEnterLeaveHolder;
		Events.ActorsHolder.OnLeave += OnEnterLeaveHolder;
		Events.Gameplay.Wounded.OnRehabFinished += OnRehabFinished;
	}

	protected override void OnDeactivate()
	{
		base.OnDeactivate();
		Events.Player.Controls.OnAIBehaviourCreated -= OnBehaviourAssigned;
		Events.ActorsHolder.OnEnter -= OnEnterLeaveHolder;
		Events.ActorsHolder.OnLeave -= OnEnterLeaveHolder;
		Events.Gameplay.Wounded.OnRehabFinished -= OnRehabFinished;
	}

	public void RefreshPatientsList()
	{
		ClearElements();
		List<ActorHuman> elements = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
		// An empty job filter fetches every static-slot occupant; nurses are skipped below, and
		// the pooled list is returned after use.
		RehabTent.Holder.FetchActorsInsideWithJob(string.Empty, ref elements, SlotType.Static, false);
		foreach (ActorHuman occupant in elements)
		{
			if (!occupant.IsJob("nurse"))
			{
				(SpawnCard(false) as HUDPatientRehabCard).AssignPatient(occupant);
			}
		}
		SortCards();
		ObjectPool.ReturnToGenericPool(elements);
	}

	public override void SortCards()
	{
		base.SortCards();
		// Patients are static occupants minus nurses, for example 7 − 2 = 5. The second number is
		// whatever GetAvailableSlotsCount reports for patient slots.
		int patientCount = RehabTent.Holder.CountActorsInside(string.Empty, SlotType.Static, false, "", 0f, false, "", "");
		int nurseCount = RehabTent.Holder.CountActorsInside("nurse", SlotType.Static, false, "", 0f, false, "", "");
		patientCount -= nurseCount;
		int availableSlotsCount = RehabTent.Holder.GetAvailableSlotsCount(string.Empty, false, SlotType.Patient, 0, false);
		// Both values overwrite the digit positions on either side of the slash in "00/00", padded
		// with spaces.
		TextUtility.FillIntToStringBuilder(_bedBuilder, patientCount, 0, 1, false, ' ');
		TextUtility.FillIntToStringBuilder(_bedBuilder, availableSlotsCount, 3, 4, false, ' ');
		counterBeds.SetText(_bedBuilder);
	}

	protected override void OnCardAction_Inner(HUDCard card)
	{
		base.OnCardAction_Inner(card);
		HUDPatientRehabCard rehabCard = card as HUDPatientRehabCard;
		detailsView.AssignPatient(rehabCard.Patient);
		SubParent.ActivateSubView(detailsView);
	}

	private void OnEnterLeaveHolder(ActorHolder holder, ActorHuman human)
	{
		// Healthy actors entering or leaving do not trigger a rebuild.
		if (!human.IsHealthy())
		{
			RefreshPatientsList();
		}
	}

	private void OnBehaviourAssigned(AIBehaviour behaviour)
	{
		// Only behaviours owned by player 0 count, the same player index the other views use.
		if (behaviour.Owner == 0 && behaviour.Type == BehaviourType.IdentifyWounded)
		{
			RefreshPatientsList();
		}
	}

	private void OnRehabFinished(ActorHuman patient)
	{
		RefreshPatientsList();
	}
}
