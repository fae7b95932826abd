/*
 * Shows surgery emergencies as a decision prompt with a doctor portrait, per-option figures, and
 * optional patient and doctor info cards. It opens from the emergency-specific CustomChoicePrompt
 * events and closes any other current view first. Each added choice fills the first free option
 * slot and is customised with text values from the Emergency callback and the actors involved. It
 * then triggers a fixed navigation rebuild for four slots. While current, the view zooms into the
 * surgical ward, focuses the patient's room and hides parts of the HUD, and it undoes this on
 * leave unless the in-game menu takes over.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Base;
using Base.GenericEvents;

namespace FieldHospital
{
    public class HUDEmergencyDecisionView : HUDDecisionViewBase
    {
        [SerializeField]
        private Image doctorImage = null;

        [SerializeField]
        private HUDPatientInspectCard patientCard = null;
        [SerializeField]
        private HUDStaffMemberCard staffMemberCard = null;

        /// <summary>
        /// Set from the callback each time the view becomes current. It is null when the prompt is
        /// not an Emergency, and then the cards are not filled.
        /// </summary>
        private Emergency _emergency;

        public override void Initialize()
        {
            base.Initialize();

            // Opening and adding choices use the emergency events only. Force-close is the generic
            // event that HUDDecisionView also hears, so a force-close reaches both views.
            Events.UI.CustomChoicePrompt.OnEmergencyOpen += OnPromptOpen;
            Events.UI.CustomChoicePrompt.OnAddEmergencyChoice += OnAddChoice;
            Base.Events.Generic.ChoicePrompt.ForceClose += OnForceClose;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Events.UI.CustomChoicePrompt.OnEmergencyOpen -= OnPromptOpen;
            Events.UI.CustomChoicePrompt.OnAddEmergencyChoice -= OnAddChoice;
            Base.Events.Generic.ChoicePrompt.ForceClose -= OnForceClose;
        }

        protected override void PostActivate()
        {
            base.PostActivate();
            // Every activation starts with both info cards closed.
            ToggleDoctorCardOff();
            TogglePatientCardOff();
        }

        protected override void OnPromptOpen(ICommunicateChoiceCallback callback, bool pause, bool dontHideHUD)
        {
            // Any other current view is deactivated first; a task view also gets the task-view and
            // CUI close events raised.
            if (HUDView.Current != null
                && HUDView.Current != this)
            {
                HUDTaskView previousTasksView = HUDView.Current as HUDTaskView;
                HUDView.Current.Deactivate();
                if (previousTasksView != null)
                {
                    Events.UI.Other.OnTaskViewClose.Invoke();
                    Events.UI.Other.OnCloseCUI.Invoke();
                }
            }
            base.OnPromptOpen(callback, pause, dontHideHUD);
            doctorImage.sprite = callback.Image;
        }

        private void RefreshNavigation()
        {
            // Hand-wired links for a four-slot layout: each active emergency option, from last to
            // first, links to fixed neighbours. Case 0 reads options[3], so the array needs at
            // least four entries once any option is active.
            for (int i = options.Length - 1; i >= 0; i--)
            {
                if (!(options[i] is HUDEmergencyDecisionViewOption option) || !option.gameObject.activeSelf)
                {
                    continue;
                }
                switch (i)
                {
                    case 3:
                        {
                            LinkSelectables(option.Selectable, options[0].Selectable, Direction.Left, true);
                            LinkSelectables(option.Selectable, options[1].Selectable, Direction.Up, true);
                            LinkSelectables(option.Selectable, options[2].Selectable, Direction.Left, true);
                            break;
                        }
                    case 2:
                        {
                            LinkSelectables(option.Selectable, options[3].Selectable, Direction.Right, true);
                            LinkSelectables(option.Selectable, options[0].Selectable, Direction.Up, true);
                            LinkSelectables(option.Selectable, options[1].Selectable, Direction.Right, true);
                            break;
                        }
                    case 1:
                        {
                            LinkSelectables(option.Selectable, options[2].Selectable, Direction.Left, true);
                            LinkSelectables(option.Selectable, options[0].Selectable, Direction.Left, true);
                            LinkSelectables(option.Selectable, options[3].Selectable, Direction.Down, true);
                            break;
                        }
                    case 0:
                        {
                            LinkSelectables(option.Selectable, options[3].Selectable, Direction.Right, true);
                            LinkSelectables(option.Selectable, options[1].Selectable, Direction.Right, true);
                            LinkSelectables(option.Selectable, options[2].Selectable, Direction.Down, true);
                            break;
                        }
                }
            }
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            // While the scroll input is held, its value goes to whichever card is visible, and a
            // cancel sets scrolling back to 0. Neither case consumes the input.
            if (context.performed && type == INPT_Scroll2)
            {
                if (staffMemberCard.gameObject.activeInHierarchy)
                {
                    staffMemberCard.SetScrollDir(context.ReadValue<Vector2>().y);
                }
                if (patientCard.gameObject.activeInHierarchy)
                {
                    patientCard.SetScrollDir(context.ReadValue<Vector2>().y);
                }
            }
            if (context.canceled && type == INPT_Scroll2)
            {
                if (staffMemberCard.gameObject.activeInHierarchy)
                {
                    staffMemberCard.SetScrollDir(0f);
                }
                if (patientCard.gameObject.activeInHierarchy)
                {
                    patientCard.SetScrollDir(0f);
                }
            }

            // Only performed inputs are handled below; the two card inputs and cancel are consumed
            // by returning true.
            if (!context.performed)
            {
                return false;
            }

            if (type == INPT_OtherInput1)
            {
                TogglePatientCard();
                return true;
            }
            if (type == INPT_OtherInput2)
            {
                ToggleDoctorCard();
                return true;
            }
            if (type == INPT_Cancel)
            {
                TogglePatientCardOff();
                ToggleDoctorCardOff();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after the base has paused the game and blocked the camera, then moves the camera to
        /// the emergency.
        /// </summary>
        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();

            PlayerGameAgent playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            // The same ward is found by name again and zoomed out in OnStopBeingCurrent.
            ActorBuilding actorBuilding = playerAgent.Actors.FindBuilding("hospital_surgical_ward");
            actorBuilding.ZoomIn();

            // The patient's holder slot decides which room to select and which object the camera
            // focuses on; without a slot the camera stays on the ward.
            _emergency = callbackEvent as Emergency;
            if (_emergency != null)
            {
                ActorHuman ah = playerAgent.Actors.FindActorByIndex(_emergency.PatientId, false) as ActorHuman;
                HolderSlot slot = actorBuilding.Holder.GetActorsSlot(ah);
                if (slot != null)
                {
                    actorBuilding.SelectRoom(slot.Room);
                    slot.Room.ChangeCameraFocus(slot.transform.parent.gameObject);
                }
            }

            // Filter strength is 1 while current and reset to 0 on leave. The quest side HUD is
            // switched off and the simple UI is hidden.
            RTSCamera.SetFilterStrength(1f);
            Events.Gameplay.Quest.OnToggleQuestsSideHUDOff.Invoke();
            Base.Events.Generic.UI.OnToggleSimple.Invoke(false);
        }

        public override void OnStopBeingCurrent()
        {
            // The base unpauses the game and handles the camera block first.
            base.OnStopBeingCurrent();

            //Don't re-enable if is switching to IGM
            if (HUDView.Current is HUDIGM)
            {
                return;
            }

            // Leaving to any other view reverses the zoom, filter and simple-UI changes made in
            // OnBecomeCurrent.
            PlayerGameAgent playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            playerAgent.Actors.FindBuilding("hospital_surgical_ward").ZoomOut();
            RTSCamera.SetFilterStrength(0f);
            Base.Events.Generic.UI.OnToggleSimple.Invoke(true);
        }

        /// <summary>
        /// The public toggles flip a card to the opposite of its current active state; the private
        /// overloads do the work.
        /// </summary>
        public void TogglePatientCard()
        {
            if (patientCard.gameObject.activeSelf)
            {
                TogglePatientCardOff();
            }
            else
            {
                TogglePatientCardOn();
            }
        }
        private void TogglePatientCardOn()
        {
            TogglePatientCard(true);
        }
        public void TogglePatientCardOff()
        {
            TogglePatientCard(false);
        }
        private void TogglePatientCard(bool active)
        {
            // The patient card is shown before the emergency check, so with no emergency it opens
            // without a patient queued.
            patientCard.gameObject.SetActive(active);
            if (active)
            {
                if (_emergency == null)
                {
                    return;
                }
                PlayerGameAgent playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
                ActorHuman ah = playerAgent.Actors.FindActorByIndex(_emergency.PatientId, false) as ActorHuman;
                if (ah)
                {
                    patientCard.QueuePatient(ah);
                }

                //Close doctor card if open
                if (staffMemberCard.gameObject.activeSelf)
                {
                    ToggleDoctorCardOff();
                }
            }
        }

        public void ToggleDoctorCard()
        {
            if (staffMemberCard.gameObject.activeSelf)
            {
                ToggleDoctorCardOff();
            }
            else
            {
                ToggleDoctorCardOn();
            }
        }
        private void ToggleDoctorCardOn()
        {
            ToggleDoctorCard(true);
        }
        public void ToggleDoctorCardOff()
        {
            ToggleDoctorCard(false);
        }
        private void ToggleDoctorCard(bool active)
        {
            // Unlike the patient card, the doctor card is filled before it is shown and stays
            // hidden when there is no emergency.
            if (active)
            {
                if (_emergency == null)
                {
                    return;
                }
                PlayerGameAgent playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
                ActorHuman ah = playerAgent.Actors.FindActorByIndex(_emergency.DoctorId, false) as ActorHuman;
                if (ah)
                {
                    staffMemberCard.AssignActor(ah);
                }

                //Close patient card if open
                if (patientCard.gameObject.activeSelf)
                {
                    TogglePatientCardOff();
                }
            }

            staffMemberCard.gameObject.SetActive(active);
        }

        protected override void OnAddChoice(ChoicePromptHolder.CommunicateChoiceInfo info)
        {
            // For a callback that is not an Emergency, the choice is not added at all.
            if (!(callbackEvent is Emergency emergency))
            {
                return;
            }

            int nextOptionIndex = -1;
            for (int i = 0; i < options.Length; i++)
            {
                if (!options[i].gameObject.activeSelf)
                {
                    nextOptionIndex = i;
                    break;
                }
            }
            if (nextOptionIndex == -1)
            {
                return;
            }

            options[nextOptionIndex].Setup(info);

            // Descriptors are looked up by the slot index just filled, so the third choice added
            // reads index 2.
            emergency.GetFailChanceRate(nextOptionIndex, out string nextFailChanceRate, out string currentFailChanceRate);
            emergency.GetEnergyUsageRate(nextOptionIndex, out string nextEnergyUse, out string currentEnergyUse);
            emergency.GetCostDescriptor(nextOptionIndex, out string opCost);
            // The last argument picks the surgery time text (false) or the rehabilitation time
            // text (true), going by the keys they fill below.
            emergency.GetTimeDescriptor(nextOptionIndex, out string surgeryTimeText, false);
            emergency.GetTimeDescriptor(nextOptionIndex, out string rehabTimeText, true);

            PlayerGameAgent playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            ActorHuman ah = playerAgent.Actors.FindActorByIndex(emergency.PatientId, false) as ActorHuman;
            ActorHuman aw = playerAgent.Actors.FindActorByIndex(emergency.DoctorId, true) as ActorHuman;
            // If either actor is missing, the option keeps its plain Setup text, and navigation
            // and gamepad focus are not refreshed for it.
            if (aw == null || ah == null)
            {
                return;
            }

            // Placeholder key and value pairs handed to the option's Customize; the pooled list is
            // cleared before it goes back.
            List<KeyValuePair<string, string>> toFill = ObjectPool.GetFromGenericPool<List<KeyValuePair<string, string>>>();
            toFill.Add(new KeyValuePair<string, string>("doctor_name", aw.FirstName + " " + aw.LastName));
            toFill.Add(new KeyValuePair<string, string>("patient_name", ah.FirstName + " " + ah.LastName));
            toFill.Add(new KeyValuePair<string, string>("op_chance_current", nextFailChanceRate));
            toFill.Add(new KeyValuePair<string, string>("op_chance_new", currentFailChanceRate));
            toFill.Add(new KeyValuePair<string, string>("energy_cost_current", nextEnergyUse));
            toFill.Add(new KeyValuePair<string, string>("energy_cost_new", currentEnergyUse));
            toFill.Add(new KeyValuePair<string, string>("op_cost", opCost));
            toFill.Add(new KeyValuePair<string, string>("op_time", surgeryTimeText));
            toFill.Add(new KeyValuePair<string, string>("op_rehab_time", rehabTimeText));

            string injuryType = AIBehaviourOperate.GetMedicineForHealing(ah.GetFirstHealableState().StateID);
            string medicineType;
            // Maps the medicine for the patient's first healable state to a tag suffix. For
            // example, chemical_medicine gives <#Events_MedGreen>, and an unknown medicine gives
            // <#Events_>.
            switch (injuryType)
            {
                case "physical_medicine":
                    medicineType = "MedRed";
                    break;
                case "chemical_medicine":
                    medicineType = "MedGreen";
                    break;
                case "psychological_medicine":
                    medicineType = "MedBlue";
                    break;
                default:
                    medicineType = "";
                    break;
            }
            toFill.Add(new KeyValuePair<string, string>("medicine_type", "<#Events_" + medicineType + ">"));

            // Only HUDEmergencyDecisionViewOption slots use these values; other option types keep
            // their Setup text.
            if (options[nextOptionIndex] is HUDEmergencyDecisionViewOption customized)
            {
                customized.Customize(toFill);
            }
            toFill.Clear();
            ObjectPool.ReturnToGenericPool(toFill);

            RefreshNavigation();
            // With a gamepad in use and no current control, the newly added choice is selected if
            // it is unlocked; locked choices are not auto-selected here.
            if (PlayerAgentBase.GamepadInUse && currentControl == null && string.IsNullOrEmpty(info.lockedText))
            {
                options[nextOptionIndex].Button.ForceSelect();
            }
        }
    }
}
