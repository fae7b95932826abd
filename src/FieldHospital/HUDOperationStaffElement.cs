using Base;

using System;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
	public class HUDOperationStaffElement : MonoBehaviour
	{
		[SerializeField] private Image face;
		[SerializeField] private TMP_Text nameSurname;
		[SerializeField] private TMP_Text job;
		[SerializeField] private GameObject[] rankMarkers;
		[Space(5)]
		[SerializeField] private OperationModifer opTimeModifier;
		[SerializeField] private OperationModifer opEnergyModifier;
		[Space(2)]
		[SerializeField] private Color positiveModiferColor;
		[SerializeField] private Color negativeModiferColor;

		/// <summary>
		/// Colours are set in Awake so they are in place before any AssignActor call.
		/// </summary>
		private void Awake()
		{
			opTimeModifier.SetColors(positiveModiferColor, negativeModiferColor);
			opEnergyModifier.SetColors(positiveModiferColor, negativeModiferColor);
		}

		public void AssignActor(ActorHuman actor)
		{
			face.sprite = actor.Face;
			nameSurname.text = actor.ToStringShort();
			job.text = GameData.Lang[actor.JobNoTier];


			// show rank markers
			for (int i = 0; i < rankMarkers.Length; i++)
			{
				// Tier 0 shows the first marker, tier 2 the first three.
				rankMarkers[i].SetActive(actor.Tier >= i);
			}

			int timeMod, energyCost;

			timeMod = 0;
			energyCost = 0;

			string woundType = actor.GetStringParam("wound_type");

			// if the param is an empty string, 
			if (string.IsNullOrEmpty(woundType))
			{
				// we assume no wounds to check for
				timeMod = Mathf.RoundToInt(100 * actor.GetParam("op_time")) - 100;
				// The params are multipliers turned into percent offsets: 1.15 gives +15 and 0.9
				// gives -10.
				energyCost = Mathf.RoundToInt(100 * actor.GetParam("op_energy_cost")) - 100;
			}
			else
			{
				// we need to check if the actor prefers operation on a certain type of injury,
				// passed in the parameter wound_type, we just want to see the class of the injury

				AIBehaviourOperate op = actor.CurrentBehaviour as AIBehaviourOperate;
				// With wound_type set, the actor's current behaviour is read as an operation.
				// energyCost stays 0 here, so the energy modifier is hidden.
				string opInjuryType = GameData.Injuries[op.Injury.StateID].type;

				// we then check if the class of injury matches with the actor's passed param
				if (woundType == opInjuryType)
				{ 
					// if it does, we take the modifer from the other param
					timeMod = Mathf.RoundToInt(100 * actor.GetParam("op_time_mod_choosen")) - 100;
				}
				else
				{
					// else we take the roll off from the other param
					timeMod = Mathf.RoundToInt(100 * actor.GetParam("op_time_mod_other")) - 100;
				}
			}
			opTimeModifier.SetModifier(timeMod);
			opEnergyModifier.SetModifier(energyCost);
		}

		[Serializable]
		public class OperationModifer
		{
			[SerializeField] private GameObject parent;
			[SerializeField] private Image image;
			[SerializeField] private TMP_Text text;

			Color positiveColor;
			Color negativeColor;

			public void SetColors(Color positive, Color negative)
			{
				positiveColor = positive;
				negativeColor = negative;
			}

			public void SetModifier(int value)
			{
				// A zero modifier hides its whole group.
				if (value == 0)
				{
					parent.SetActive(false);
					return;
				}

				// A negative value gets the positive colour and '-', so -10 shows "-10" and 15
				// shows "+15" in the negative colour.
				bool hasValue = value < 0;
				parent.SetActive(true);

				var color = hasValue ? positiveColor : negativeColor;
				image.color = color;
				text.color = color;

				char preffix = hasValue ? '-' : '+';
				if (value < 0) value *= -1;
				text.text = $"{preffix}{value}";
			}
		}
	}
}
