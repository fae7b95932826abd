/*
 * Shows one patient as a row of the patients list: name, a localized state label on a colored
 * backdrop, a progress bar with remaining time, and an injury description. The category comes from
 * CUIPatientsList.EvaluateStateType for the assigned Human. FillData runs when an actor is
 * assigned, and again whenever Update finds the category differs from the cached one, after which
 * the parent list is refreshed. The progress bar is polled every frame, while selection and clicks
 * are passed on to the owning CUIPatientsList.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
public class CUIPatientScrollElement : HUDScrollElementActor
{
	/// <summary>
	/// Pairs a patient category with its backdrop color in the inspector; GetStateColor uses the
	/// first entry whose type matches.
	/// </summary>
	[System.Serializable]
	public struct StateBackdropData
	{
		public CUIPatientsList.PatientCategory type;
		public Color color;
	}

	[SerializeField] TMP_Text actorName;
	[SerializeField] TMP_Text actorState;
	[SerializeField] Image actorStateBackdrop;
	[SerializeField] Slider progressBar;
	[SerializeField] TMP_Text progressTime;
	[SerializeField] TMP_Text description;
	[SerializeField] StateBackdropData[] data;
	[SerializeField] GameObject selectionMarker;

	/// <summary>
	/// Category seen at the last FillData; Update compares the current category against it to
	/// detect a change.
	/// </summary>
	CUIPatientsList.PatientCategory _lastState;
	/// <summary>
	/// Preallocated five-character buffer shaped like the time text, so the time can be rewritten
	/// each frame without building new strings.
	/// </summary>
	StringBuilder timeBuilder = new StringBuilder("99:99", 5);

	CUIPatientsList ListParent => ParentScrollView.ParentView as CUIPatientsList;
	public bool StateChanged { get; private set; }

	protected override void OnActorAssigned()
	{
		base.OnActorAssigned();
		FillData();
	}

	void FillData()
	{
		// Cached first because ProcessDescription reads _lastState rather than evaluating the
		// category again.
		_lastState = EvaluateStateType();
		actorName.SetText(Human.ToStringShort());
		actorState.SetText(Base.GameData.Lang[GetStateLocKey()]);
		actorStateBackdrop.color = GetStateColor();
		ProcessDescription();
	}

	void Update()
	{
		ProcessProgressBar(progressBar, progressTime);
		// The assignment runs every frame, so StateChanged is true only during the frame in which
		// the category changed.
		if (StateChanged = _lastState != EvaluateStateType())
		{
			FillData();
			ListParent.RefreshContents();
		}
	}

	void OnDisable() => ToggleSelectionMarker(false);

	/// <summary>
	/// Both the bar and the time text are hidden when GetProgress returns a negative value, and
	/// their active flags are set only when they differ.
	/// </summary>
	public void ProcessProgressBar(Slider progressBar, TMP_Text timeText)
	{
		float progress = GetProgress(out int minutes);
		bool targetProgressActive = progress >= 0f;
		if (progressBar.gameObject.activeSelf != targetProgressActive)
		{
			progressBar.gameObject.SetActive(targetProgressActive);
		}

		if (timeText.gameObject.activeSelf != targetProgressActive)
		{
			timeText.gameObject.SetActive(targetProgressActive);
		}

		if (!targetProgressActive)
		{
			return;
		}

		progressBar.value = progress;
		// Time is shown only when more than one minute remains; for example, 135 minutes is split
		// into hours 2 and minutes 15, with the minutes padded with '0'.
		if (minutes > 1)
		{
			Base.TextUtility.FillIntToStringBuilder(timeBuilder, minutes / 60, -1, 1);
			Base.TextUtility.FillIntToStringBuilder(timeBuilder, minutes % 60, 3, 4, false, '0');
			timeText.SetText(timeBuilder);
		}
		else
		{
			timeText.SetText("");
		}
	}

	/// <summary>
	/// Checks for an active operate behaviour first, then for rehab state while the patient is
	/// inside a building of type "rehab_tent"; any other case yields -1 and zero minutes, which
	/// hides the bar.
	/// </summary>
	private float GetProgress(out int minutes)
	{
		AIBehaviourOperate behaviourOperate = Human.GetCurrentBehaviour<AIBehaviourOperate>(true);
		if (behaviourOperate != null)
		{
			minutes = behaviourOperate.GetTimeRemaining();
			return behaviourOperate.PercentProgress;
		}

		if (Human.GetState("rehab") is ActorStateRehab stateRehab)
		{
			if (Human.ActorContaining is ActorBuilding building)
			{
				if (building.IsType("rehab_tent"))
				{
					// Remaining rehab time is truncated to an int before being reported as
					// minutes.
					var time = (int) stateRehab.GetRemainingRealTime();
					minutes = time;
					return stateRehab.State.TimePercentage;
				}
			}
		}

		minutes = 0;
		return -1f;
	}

	private void ProcessDescription()
	{
		string keyLoc = null;
		Color c = default;
		// Patients not yet admitted get a fixed unknown-injury description, and admitted ones take
		// key and color from their first healable state; other categories leave the key null,
		// which hides the description.
		if (_lastState == CUIPatientsList.PatientCategory.MovingToAdmission ||
		    _lastState == CUIPatientsList.PatientCategory.Outside)
		{
			keyLoc = "injury_state_unknown";
			c = new Color(0.4f, 0.4f, 0.6f);
		}

		if (_lastState == CUIPatientsList.PatientCategory.Admission)
		{
			Human.GetFirstHealableState().GetStatusData(out keyLoc, out c, false);
		}

		bool valid = !string.IsNullOrEmpty(keyLoc);
		if (description.gameObject.activeSelf != valid)
		{
			description.gameObject.SetActive(valid);
		}

		if (!valid)
		{
			return;
		}

		description.SetText(Base.GameData.Lang[keyLoc]);
		description.color = c;
	}

	public override void OnSelect(bool withMouse)
	{
		base.OnSelect(withMouse);
		ListParent.OnSelectListElement(this);
	}

	public void ToggleSelectionMarker(bool state)
	{
		selectionMarker.SetActive(state);
	}

	public override void OnClick()
	{
		base.OnClick();
		ListParent.OnPatientClicked(Human);
	}

	public string GetStateLocKey()
	{
		switch (EvaluateStateType())
		{
			case CUIPatientsList.PatientCategory.MovingToAdmission: return "patient_state_moving_to_admission";
			case CUIPatientsList.PatientCategory.Admission: return "patient_state_admission";
			case CUIPatientsList.PatientCategory.MovingToOperation: return "patient_state_moving_to_operation";
			case CUIPatientsList.PatientCategory.Operation: return "patient_state_operation";
			case CUIPatientsList.PatientCategory.MovingToRehab: return "patient_state_moving_to_rehab";
			case CUIPatientsList.PatientCategory.Rehab: return "patient_state_rehab";
			case CUIPatientsList.PatientCategory.OperationEvent: return "patient_state_operation_event";
			case CUIPatientsList.PatientCategory.ReadyForOperation: return "patient_state_ready_for_operation";
			default: return "patient_state_outside";
		}
	}

	private Color GetStateColor()
	{
		CUIPatientsList.PatientCategory type = EvaluateStateType();
		foreach (StateBackdropData state in data)
		{
			if (state.type == type)
			{
				return state.color;
			}
		}

		// A category with no matching entry gets a transparent backdrop.
		return Color.clear;
	}

	private CUIPatientsList.PatientCategory EvaluateStateType()
	{
		return CUIPatientsList.EvaluateStateType(Human);
	}
}
}
