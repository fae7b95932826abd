/*
 * Draws a patient's row in the rehab list: name, role, portrait, health and energy sliders, and
 * remaining rehab time, refreshed every frame. The time text uses two StringBuilders created in
 * Awake with fixed-width placeholders. Digits are then written into those builders in place
 * instead of building new strings.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital;

public class HUDRehabPatientElement : HUDScrollElementActor
{
	[SerializeField]
	private TMP_Text actorName;

	[SerializeField]
	private TMP_Text actorRecoveryTime;

	[SerializeField]
	private TMP_Text actorRole;

	[SerializeField]
	private SliderWithContrast actorHP;

	[SerializeField]
	private SliderWithContrast actorEP;

	[SerializeField]
	private SliderWithContrast actorMP;

	[SerializeField]
	private Image actorPortrait;

	private HUDButton hudButton;

	private Animator animator;

	private StringBuilder dayBuilder;

	private StringBuilder timeBuilder;

	private void Awake()
	{
		hudButton = GetComponent<HUDButton>();
		animator = GetComponent<Animator>();
		// Each builder's capacity equals its placeholder length: two digits plus the day suffix,
		// or "00:00" plus the hour suffix.
		dayBuilder = new StringBuilder(2 + GameData.Lang["day_initial"].Length);
		dayBuilder.Append("00" + GameData.Lang["day_initial"]);
		timeBuilder = new StringBuilder(5 + GameData.Lang["hour_initial"].Length);
		timeBuilder.Append("00:00" + GameData.Lang["hour_initial"]);
	}

	private void Update()
	{
		actorHP.UpdateValue(base.Human.HealthPercentage);
		actorEP.UpdateValue(base.Human.EnergyPercentage);
		UpdateStatus();
	}

	protected override void OnActorAssigned()
	{
		base.OnActorAssigned();
		ActorHuman actorHuman = base.Actor as ActorHuman;
		string text = base.Actor.ToString();
		LocalisedString localisedString = GameData.Units[actorHuman.Job].id_no_tier;
		actorName.SetText(text);
		actorRole.SetText((string)localisedString);
		actorPortrait.sprite = base.Human.Face;
		UpdateStatus();
		ToggleHighlight(toggle: false);
	}

	private void UpdateStatus()
	{
		// The time is split using 1440 units per day and 60 per hour, that is, as minutes.
		int stateRemainingTime = (base.Actor as ActorHuman).GetStateRemainingTime("rehab");
		if (stateRemainingTime >= 1440)
		{
			// At 1440 or more, only whole days are shown and the rest is dropped: 2879 shows 1
			// day.
			int v = stateRemainingTime / 1440;
			TextUtility.FillIntToStringBuilder(dayBuilder, v, -1, 1, false, ' ');
			actorRecoveryTime.SetText(dayBuilder);
			return;
		}
		// Under a day, for example 500 gives 8 hours and 20 minutes; the minutes are zero-padded
		// into the two positions after the colon.
		int v2 = stateRemainingTime % 1440 / 60;
		TextUtility.FillIntToStringBuilder(timeBuilder, v2, -1, 1, false, ' ');
		int v3 = stateRemainingTime % 1440 % 60;
		TextUtility.FillIntToStringBuilder(timeBuilder, v3, 3, 4, false, '0');
		actorRecoveryTime.SetText(timeBuilder);
	}

	public override void ToggleHighlight(bool toggle)
	{
		// Highlighting only fires the animator's "Selected" or "Normal" trigger.
		animator.SetTrigger(toggle ? "Selected" : "Normal");
	}

	public void Interact()
	{
		// Interact does nothing when there is no HUDButton on the object.
		if ((bool)hudButton)
		{
			hudButton.SimulateClick();
		}
	}
}
