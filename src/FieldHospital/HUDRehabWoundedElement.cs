/*
 * Row for a wounded human that shows the name and refreshes health and energy fractions on two
 * sliders every frame.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital;

public class HUDRehabWoundedElement : HUDScrollElementActor
{
	[Header("Actor Details")]
	[SerializeField]
	private Image actorImage;

	[SerializeField]
	private Sprite[] actorPortraits;

	[SerializeField]
	private TMP_Text actorName;

	[SerializeField]
	private Slider[] statSliders;

	private StringBuilder builder;

	private ActorHuman human;

	private void Awake()
	{
		builder = new StringBuilder(4);
		builder.Append("100%");
	}

	private void Update()
	{
		RefreshActorState();
	}

	protected override void OnActorAssigned()
	{
		human = base.Actor as ActorHuman;
		actorName.SetText(human.ToStringShort());
		RefreshActorState();
	}

	private void RefreshActorState()
	{
		// Slider 0 shows health and slider 1 shows energy, each as current over maximum: 30 / 120
		// gives 0.25.
		float value = (float)human.Health / (float)human.HealthMax;
		statSliders[0].value = value;
		float value2 = (float)human.Energy / (float)human.EnergyMax;
		statSliders[1].value = value2;
	}
}
