/*
 * Building view for the rehab tent, with a patient list as subview 0 and a nurse list as subview 1
 * where up to six nurses can be picked. Opening the nurse subview loads _pickedNurses from the
 * behaviour's current nurse targets. Clicks then toggle picks, and UpdateNurseAssignments commits
 * them to the behaviour. Switching to any other subview discards uncommitted picks.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using FSM;
using TMPro;
using UnityEngine;

namespace FieldHospital;

public class HUDRehabView : HUDBuildingView
{
	[SerializeField]
	private TMP_Text nurseCounter;

	private List<Actor> _pickedNurses;

	private IActorProvider<ActorHuman> _actorProvider;

	private StringBuilder _nurseCounterBuilder;

	private int _maxNurses;

	private HUDPersonelListSubView PatientsList => GetSubView(0) as HUDPersonelListSubView;

	private HUDPersonelListSubView NurseList => GetSubView(1) as HUDPersonelListSubView;

	public new ActorBuilding Building => base.Building;

	public AIBehaviourRehab Behaviour => base.Building.CurrentBehaviour as AIBehaviourRehab;

	public override void Initialize()
	{
		base.Initialize();
		_pickedNurses = new List<Actor>();
		_actorProvider = GetComponent<IActorProvider<ActorHuman>>();
		// The counter text starts as "0/6"; only the count before the slash is rewritten, and it
		// stays one digit because picks are capped at six.
		_maxNurses = 6;
		_nurseCounterBuilder = new StringBuilder(3);
		_nurseCounterBuilder.Append($"0/{_maxNurses}");
		PatientsList.SetCallback(OnClickPatient);
		NurseList.SetCallback(OnClickNurse);
	}

	public virtual void OnClickPatient(HUDScrollElementActor elementActor)
	{
	}

	public virtual void OnClickNurse(HUDScrollElementActor elementActor)
	{
		ActorHuman actorHuman = elementActor.Actor as ActorHuman;
		ActorBuilding actorBuilding = actorHuman.ActorContaining as ActorBuilding;
		// Nurses inside a "resting_place" building can be neither picked nor unpicked.
		if ((bool)actorHuman && (bool)actorBuilding && actorBuilding.IsType("resting_place"))
		{
			return;
		}
		// A click toggles the pick; at the cap, further additions are ignored without notice.
		if (_pickedNurses.Contains(elementActor.Actor))
		{
			_pickedNurses.Remove(elementActor.Actor);
		}
		else if (_pickedNurses.Count < _maxNurses)
		{
			_pickedNurses.Add(elementActor.Actor);
		}
		UpdateHighlights();
	}

	public override void ActivateSubView(int index, bool force = false)
	{
		base.ActivateSubView(index, force);
		// Opening the nurse list reloads picks from the real assignments, so stale picks from an
		// earlier visit never survive.
		if (_activeSubView == 1)
		{
			FetchNursesInside();
			UpdateHighlights();
			UpdateNursesCounter();
		}
		else
		{
			_pickedNurses.Clear();
		}
	}

	protected override void OnRefresh()
	{
		switch (_activeSubView)
		{
		case 0:
			RefreshPatientsList();
			break;
		case 1:
			RefreshNursesList();
			break;
		}
	}

	private void RefreshPatientsList()
	{
		PatientsList.ScrollView.ClearContents(true);
		List<ActorHuman> elements = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
		base.Building.Holder.FetchActorsInsideWithJob((string)null, ref elements, SlotType.Patient, true);
		PatientsList.AssignPersonel(elements);
		ObjectPool.ReturnToGenericPool(elements);
	}

	private void RefreshNursesList()
	{
		NurseList.ScrollView.ClearContents(true);
		List<ActorHuman> elements = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
		_actorProvider.Populate(elements);
		NurseList.AssignPersonel(elements);
		ObjectPool.ReturnToGenericPool(elements);
		UpdateHighlights();
	}

	private void FetchNursesInside()
	{
		_pickedNurses.Clear();
		List<Actor> elements = ObjectPool.GetFromGenericPool<List<Actor>>();
		Behaviour.FetchTargets(ref elements);
		for (int i = 0; i < elements.Count; i++)
		{
			ActorHuman actorHuman = elements[i] as ActorHuman;
			if ((bool)actorHuman && ActorMovable.IsJobCompatible(actorHuman.Job, "nurse"))
			{
				_pickedNurses.Add(elements[i]);
			}
		}
		ObjectPool.ReturnToGenericPool(elements);
	}

	private void UpdateHighlights()
	{
		foreach (HUDScrollElement element in NurseList.ScrollView.Elements)
		{
			// The cast assumes every element in the nurse list is a HUDNurseElement.
			HUDNurseElement hUDNurseElement = element as HUDNurseElement;
			hUDNurseElement.ToggleHighlight(_pickedNurses.Contains(hUDNurseElement.Actor));
		}
	}

	public void UpdateNurseAssignments()
	{
		List<Actor> elements = ObjectPool.GetFromGenericPool<List<Actor>>();
		Behaviour.FetchTargets(ref elements);
		// For targets {A, B} and picks {B, C}: A is removed from the behaviour and B is dropped
		// from picks, so AddTargets only adds C. The result is {B, C}, with nothing added twice.
		for (int elementIndex = elements.Count - 1; elementIndex >= 0; elementIndex--)
		{
			ActorHuman actorHuman = elements[elementIndex] as ActorHuman;
			if (!(actorHuman == null) && ActorMovable.IsJobCompatible(actorHuman.Job, "nurse"))
			{
				if (_pickedNurses.Contains(elements[elementIndex]))
				{
					_pickedNurses.Remove(elements[elementIndex]);
				}
				else
				{
					Behaviour.RemoveTarget(elements[elementIndex]);
				}
			}
		}
		Behaviour.AddTargets(_pickedNurses);
		ObjectPool.ReturnToGenericPool(elements);
		// Picks are reloaded from the behaviour so that the counter shows the committed set.
		FetchNursesInside();
		UpdateNursesCounter();
	}

	private void UpdateNursesCounter()
	{
		TextUtility.FillIntToStringBuilder(_nurseCounterBuilder, _pickedNurses.Count, -1, 0, false, ' ');
		nurseCounter.SetText(_nurseCounterBuilder);
	}
}
