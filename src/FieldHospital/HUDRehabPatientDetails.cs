/*
 * Shows one patient's details: portrait, name, rank markers, health icon, pooled medical-history
 * rows and pooled trait icons with hover popups. AssignPatient fills all of these from an
 * ActorHuman. Update then keeps the health icon current and moves the history list by the last
 * Scroll2 value. OnDeactivate returns the history rows and traits to their pools and drops the
 * patient. AssignPatient appends to these lists without clearing them, so it relies on
 * OnDeactivate having run since the previous patient.
 */
using System.Collections.Generic;
using Base;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital;

public class HUDRehabPatientDetails : HUDView, IActorTraitView
{
	[Header("Patient Details")]
	[SerializeField]
	private Image face;

	[SerializeField]
	private TMP_Text subHeader;

	[SerializeField]
	private TMP_Text actorName;

	[SerializeField]
	private GameObject[] rankMarkers;

	[SerializeField]
	private Image healthStateMarker;

	[SerializeField]
	private Image woundTypeMarker;

	[Header("Medical History")]
	[SerializeField]
	private Transform medicalHistoryParent;

	[SerializeField]
	private string medicalHistoryEntryPool;

	[Header("Traits")]
	[SerializeField]
	private HorizontalLayoutGroup traitsMain;

	[SerializeField]
	private Transform[] traitsParents;

	[SerializeField]
	private Transform traitsPreviewParent;

	[SerializeField]
	private string traitPool;

	[SerializeField]
	private string traitHoverPool;

	/// <summary>
	/// Holds the trait elements taken from the pool by PopulateTraits; DisposeTraits disposes and
	/// clears them.
	/// </summary>
	public List<HUDActorTrait> _traits { get; private set; } = new List<HUDActorTrait>(10);


	public List<HUDActorTraitHover> _traitHovers { get; private set; } = new List<HUDActorTraitHover>(10);


	private List<HUDOperationPatientHistoryElement> _medicalHistoryElements = new List<HUDOperationPatientHistoryElement>();

	private const float SCROLL_SPEED = 1000f;

	/// <summary>
	/// Keeps the last Scroll2 value until the next Scroll2 input arrives, so the list keeps moving
	/// for as long as that value is non-zero.
	/// </summary>
	private float _scrollInput;

	private ActorHuman patient;

	public HUDActorTraitHover _lastHoveredTrait { get; private set; }

	private HUDRehabPatientsSubview PatientsSubview => NestedSubviewParent as HUDRehabPatientsSubview;

	protected override void OnActivate()
	{
	}

	protected override void OnDeactivate()
	{
		foreach (HUDOperationPatientHistoryElement medicalHistoryElement in _medicalHistoryElements)
		{
			ObjectPool.ReturnToPool(medicalHistoryElement);
		}
		_medicalHistoryElements.Clear();
		DisposeTraits();
		patient = null;
	}

	protected override void OnRefresh()
	{
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		patient = null;
	}

	protected override void Update()
	{
		base.Update();
		// Nothing updates without a patient, that is, before AssignPatient or after deactivation.
		if (!(patient == null))
		{
			RefreshActorHP();
			// The move per frame is input × unscaled delta × 1000, for example 0.5 × 0.02 s × 1000
			// = 10 units up. Unscaled time makes this independent of Time.timeScale.
			if (!Mathf.Approximately(_scrollInput, 0f))
			{
				((Component)medicalHistoryParent).transform.position += Vector3.up * _scrollInput * Time.unscaledDeltaTime * 1000f;
			}
		}
	}

	public void AssignPatient(ActorHuman patient)
	{
		this.patient = patient;
		face.sprite = patient.Face;
		subHeader.SetText(patient.ToStringShort());
		actorName.SetText(patient.ToStringShort());
		for (int i = 0; i < rankMarkers.Length; i++)
		{
			// Marker i lights when Tier ≥ i. For example, tier 2 with four markers lights markers
			// 0, 1 and 2, so marker 0 is on for any non-negative tier.
			rankMarkers[i].SetActive(patient.Tier >= i);
		}
		PopulateMedicalHistory();
		PopulateTraits();
		RefreshActorHP();
	}

	private void RefreshActorHP()
	{
		// Health is divided by Actor.STAT_RESOLUTION before the icon lookup, and the sprite is
		// only reassigned when it changes.
		Sprite sprite = IconContainer.FindHealthStateIcon(patient.Health / Actor.STAT_RESOLUTION);
		if (healthStateMarker.sprite != sprite)
		{
			healthStateMarker.sprite = sprite;
		}
	}

	private void PopulateMedicalHistory()
	{
		foreach (Actor.HistoryEntry entry in patient.History)
		{
			// Each history entry, in order, gets one pooled row parented under
			// medicalHistoryParent and tracked for return in OnDeactivate.
			HUDOperationPatientHistoryElement historyElement = ObjectPool.GetFromPool(medicalHistoryEntryPool).GetComponent<HUDOperationPatientHistoryElement>();
			historyElement.AssignData(entry.date, entry.entryKey, entry.injuryName);
			((Component)historyElement).transform.SetParent(medicalHistoryParent);
			_medicalHistoryElements.Add(historyElement);
		}
	}

	public void PopulateTraits()
	{
		// A null trait list leaves the rows, visibility and padding untouched.
		if (patient.Traits == null)
		{
			return;
		}
		foreach (ActorTrait trait in patient.Traits)
		{
			HUDActorTrait traitElement = ObjectPool.GetFromPool(traitPool).GetComponent<HUDActorTrait>();
			traitElement.Initialize(trait, this);
			_traits.Add(traitElement);
			((Component)traitElement).transform.SetParent(traitsParents[patient.Traits.IndexOf(trait) / 3]);
		}
		Transform[] parentRows = traitsParents;
		for (int i = 0; i < parentRows.Length; i++)
		{
			((Component)parentRows[i]).gameObject.SetActive(patient.Traits.Count > 3 * i);
		}
		// The left padding is removed when there are no traits, so the empty layout collapses.
		if (patient.Traits.Count == 0)
		{
			traitsMain.padding = new RectOffset(0, 0, 0, 0);
		}
		else
		{
			traitsMain.padding = new RectOffset(64, 16, 0, 0);
		}
	}

	public void OnToggleTraitDetails(HUDActorTrait trait, bool toggle)
	{
		if (toggle)
		{
			// The popup is parented to this view and its local transform reset before it is moved
			// to the hovered trait's world position, which keeps it from inheriting an offset from
			// its pooled parent.
			_lastHoveredTrait = ObjectPool.GetFromPool(traitHoverPool).GetComponent<HUDActorTraitHover>();
			_lastHoveredTrait.AssignTrait(trait.Trait);
			((Component)_lastHoveredTrait).transform.SetParent(base.transform);
			((Component)_lastHoveredTrait).transform.LocalReset();
			((Component)_lastHoveredTrait).transform.position = ((Component)trait).transform.position;
		}
		else if ((bool)_lastHoveredTrait)
		{
			_lastHoveredTrait.Dispose();
			_lastHoveredTrait = null;
		}
	}

	public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
	{
		// Scroll2 is stored and consumed here; every other input falls through to the base view.
		if (type == INPT_Scroll2)
		{
			_scrollInput = context.ReadValue<Vector2>().y;
			return true;
		}
		return base.TryInvokeInput(type, context);
	}

	public void ViewPatients()
	{
		SubParent.ActivateSubView(PatientsSubview);
	}

	/// <summary>
	/// Besides clearing both lists, this hides the preview parent and disposes the hover popup that
	/// is currently shown, if any.
	/// </summary>
	public void DisposeTraits()
	{
		for (int i = 0; i < _traits.Count; i++)
		{
			_traits[i].Dispose();
		}
		_traits.Clear();
		for (int j = 0; j < _traitHovers.Count; j++)
		{
			_traitHovers[j].Dispose();
		}
		_traitHovers.Clear();
		((Component)traitsPreviewParent).gameObject.SetActive(false);
		if (_lastHoveredTrait != null)
		{
			_lastHoveredTrait.Dispose();
			_lastHoveredTrait = null;
		}
	}
}
