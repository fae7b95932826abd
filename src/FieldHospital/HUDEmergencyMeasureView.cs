/*
 * A modal view of emergency discharge measures for soldiers in rehab, with one
 * HUDEmergencyMeasureButton per measure showing the combat power it would release. On activation
 * it caches player 0 and its rehab_tent room and subscribes to
 * Gameplay.Emergency.OnEmergencyMeasures, and OnDeactivate removes that subscription. Button
 * totals are recomputed right after activation and then about once a second from Update. Choosing
 * a measure takes two steps: a click raises the warning and stores preparedEmergency, then Action
 * fires the event through AcceptEmergency, while Cancel closes the warning.
 */
using System.Collections.Generic;
using Base;
using static FieldHospital.Events;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class HUDEmergencyMeasureView : HUDView
	{

		[SerializeField] private HUDButton closeEmergencyWindowButton = null;
		[SerializeField] private HUDEmergencyMeasureButton[] emergencyMeasureButtons = null;

		[SerializeField] private GameObject blur = null;

		[SerializeField] private GameObject warning = null;
		/// <summary>
		/// True while the confirmation warning is shown; buttons ignore input while it is set, and
		/// OnDeactivate clears it.
		/// </summary>
		private bool alreadyWarned = false;

		public bool isInteriorView = false;

		private PlayerHuman player;
		private BuildingRoom rehab;
		private float timer;

		public PlayerActorsContainer.EmergencyType preparedEmergency;

		protected override bool RememberCaller
		{
			get { return true; }
		}
		public override bool BlocksRadials
		{
			get { return true; }
		}

		public override bool BlocksDPadRadials
		{
			get { return true; }
		}

		public bool PlayerWarned
		{
			get { return alreadyWarned; }
		}

		public override void Awake()
		{
			base.Awake();

			// Read once in Awake, so changing isInteriorView later does not change the blur.
			blur.SetActive(!isInteriorView);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}

		protected override void OnActivate()
		{
			warning.SetActive(false);

			PlayerCursorController.HUDBlockSelection = false;

			if (!player)
			{
				player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			}

			if (!rehab)
			{
				rehab = player.Actors.FindBuildingRoom("rehab_tent");
			}

			// Added on every activation and removed in OnDeactivate; activations must stay paired
			// with deactivations or the handler would run more than once per event.
			Gameplay.Emergency.OnEmergencyMeasures += OnEmergencyMeasures;
		}

		protected override void PostActivate()
		{
			base.PostActivate();

			RefreshEmergencyButtons();

			// With a gamepad the first card gets focus so navigation has a start point; with a
			// mouse every card is deselected so no glow or cards show until hovered.
			if (PlayerAgentBase.GamepadInUse)
			{
				emergencyMeasureButtons[0].Button.ForceSelect();
			}
			else
			{
				foreach (HUDEmergencyMeasureButton button in emergencyMeasureButtons)
				{
					button.Button.Deselect();
				}
			}
		}

		protected override void Update()
		{
			base.Update();

			// Accumulates frame time and refreshes on the first frame after one second has built
			// up; at 60 fps that is roughly every 61 frames.
			if (timer >= 1f)
			{
				timer = 0;
				RareUpdate();
			}
			else
			{
				timer += Time.deltaTime;
			}
		}

		private void RareUpdate()
		{
			if (isActiveAndEnabled)
			{
				RefreshEmergencyButtons();
			}
		}

		protected override void OnRefresh()
		{
		}

		public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
		{
			// Phases other than performed are consumed by returning true, and every path returns
			// true, so this view swallows all input routed to it.
			if (!context.performed)
			{
				return true;
			}

			if (type == INPT_OtherInput1)
			{
				if (context.performed)
				{
					// Check for selected card
					foreach(var card in emergencyMeasureButtons)
					{
						// OtherInput1 acts as a click on whichever card's HUDButton currently has
						// focus.
						if (currentControl == card.Button)
						{
							card.OnClick();
							break;
						}
					}
				}
				return true;
			}

			if (type == INPT_Action)
			{
				if (context.performed && PlayerWarned)
				{
					AcceptEmergency();
				}
				return true;
			}

			if (type == INPT_Cancel)
			{
				if (context.performed && PlayerWarned)
				{
					ToggleWarning(false);
				}
				return true;
			}
			return true;
		}

		public override void OnNavigate(InputAction.CallbackContext context)
		{
			if (!context.performed)
			{
				return;
			}

			base.OnNavigate(context);
		}

		protected override void OnDeactivate()
		{
			alreadyWarned = false;
			Gameplay.Emergency.OnEmergencyMeasures -= OnEmergencyMeasures;
		}

		/// <summary>
		/// Runs for every invoker of the event, including AcceptEmergency; in the interior view the
		/// rehab table reacts first, then the player's actors apply the measure.
		/// </summary>
		private void OnEmergencyMeasures(PlayerActorsContainer.EmergencyType emergencyType)
		{
			if (isInteriorView)
			{
				MonoSingleton<RehabTableManager>.Instance.OnEmergencyMeasure();
			}
			player.Actors.OnEmergencyMeasures(emergencyType);
		}


		private void RefreshEmergencyButtons()
		{
			int urgentCombPow = 0;
			int gettingbetterCombPow = 0;
			int healedCombPow = 0;

			// The pooled list goes back through ReturnToGenericPool after both loops; the continue
			// below only skips one soldier.
			List<ActorHuman> rehabers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();

			player.Actors.GetAllActorsWithJobAndState("soldier", "rehab", ref rehabers);

			foreach (ActorHuman rehaber in rehabers)
			{
				string lastHealed = rehaber.GetStringParam("last_healed");

				if (!string.IsNullOrEmpty(lastHealed) && rehaber.AllowToEmergencyMeasure)
				{
					// A soldier outside the rehab building still counts when its current
					// leave/enter behaviour targets that building.
					if (rehaber.ActorContaining != rehab.Building)
					{
						var behaviour = rehaber.GetCurrentBehaviour<AIBehaviourLeaveEnterHolder>();
                        if(behaviour == null || behaviour.Building == null ||
                           behaviour.Building != rehab.Building)
                        {
							continue;
                        }
					}
						
					string lastHealedType = GameData.Injuries[lastHealed].type;

					float leftStateTimePercent = rehaber.GetStateTimePercent("rehab");

					// The three checks are independent ifs, so a psychological injury at 0.5 adds
					// to both the healed and getting-better totals. Otherwise above 0.66 means
					// healed, 0.33 to 0.66 getting better, and 0.33 or less urgent. Each soldier's
					// share is truncated to int before it is summed.
					if (leftStateTimePercent > 0.66f || lastHealedType == "psychological")
					{
						healedCombPow += (int)(rehaber.GetParam("CombatPower") * player.Metadata["combatPowerModifier"] / Actor.STAT_RESOLUTION);
					} 
					if (leftStateTimePercent <= 0.66f && leftStateTimePercent > 0.33f)
					{
						gettingbetterCombPow += (int)(rehaber.GetParam("CombatPower") * player.Metadata["combatPowerModifier"] / Actor.STAT_RESOLUTION);
					}
					if (leftStateTimePercent <= 0.33f)
					{
						urgentCombPow += (int)(rehaber.GetParam("CombatPower") * player.Metadata["combatPowerModifier"] / Actor.STAT_RESOLUTION);
					}
				}
			}

			foreach (HUDEmergencyMeasureButton button in emergencyMeasureButtons)
			{
				// Urgent feeds DischargeAble, getting-better feeds DischargeMostyHealed and healed
				// feeds DischargeNonWounded; buttons of any other type keep their text.
				switch (button.emergencyType)
				{
					case PlayerActorsContainer.EmergencyType.DischargeAble:
						button.SetUnitCount(urgentCombPow);
						break;
					case PlayerActorsContainer.EmergencyType.DischargeMostyHealed:
						button.SetUnitCount(gettingbetterCombPow);
						break;
					case PlayerActorsContainer.EmergencyType.DischargeNonWounded:
						button.SetUnitCount(healedCombPow);
						break;
					default:
						break;
				}
			}

			ObjectPool.ReturnToGenericPool(rehabers);
		}

		public void ToggleWarning(bool state)
		{
			warning.SetActive(state);
			alreadyWarned = state;

			// Closing the warning, whether by accept or cancel, returns focus to the card whose
			// measure was prepared.
			if (!state)
			{
				foreach (HUDEmergencyMeasureButton button in emergencyMeasureButtons)
				{
					if (button.emergencyType == preparedEmergency)
					{
						button.Button.ForceSelect();
					}
				}
			}
		}

		public void AcceptEmergency()
		{
			// Reaches OnEmergencyMeasures through the subscription made in OnActivate; the warning
			// is closed afterwards.
			Gameplay.Emergency.OnEmergencyMeasures.Invoke(preparedEmergency);
			ToggleWarning(false);
		}
	}
}
