/*
 * Level-up choice view. On open it deactivates the current HUD view, shows the experience actor's
 * card and sets up gamepad navigation between up to four option slots laid out two by two. Choices
 * arrive through OnAddChoice, and each fills the first inactive slot. Scroll input moves the actor
 * card, and the force-close event is wired to OnForceClose, with every subscription removed in
 * OnDestroy.
 */
using Base;
using Base.GenericEvents;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDLevelUpDecisionView : HUDDecisionViewBase
    {
        public override void Initialize()
        {
            base.Initialize();
            Events.UI.CustomChoicePrompt.OnLevelUpOpen += this.OnPromptOpen;
            Events.UI.CustomChoicePrompt.OnAddLevelUpChoice += this.OnAddChoice;
            Base.Events.Generic.ChoicePrompt.ForceClose += this.OnForceClose;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Events.UI.CustomChoicePrompt.OnLevelUpOpen -= this.OnPromptOpen;
            Events.UI.CustomChoicePrompt.OnAddLevelUpChoice -= this.OnAddChoice;
            Base.Events.Generic.ChoicePrompt.ForceClose -= this.OnForceClose;
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            // The second scroll axis scrolls the actor card while held, and release sets the
            // scroll direction back to zero. Both cases consume the input.
            if (context.performed && type == INPT_Scroll2)
            {
                this.actorCard.SetScrollDir(context.ReadValue<Vector2>().y);
                return true;
            }
            if (context.canceled && type == INPT_Scroll2)
            {
                this.actorCard.SetScrollDir(0f);
                return true;
            }
            return base.TryInvokeInput(type, context);
        }

        protected override void OnPromptOpen(ICommunicateChoiceCallback callback, bool pause, bool dontHideHUD)
        {
            // Whatever view is current is deactivated before this one takes over.
            if (HUDView.Current)
            {
                HUDView.Current.Deactivate();
            }
            this.callbackMarker = callback.Header;
            this.callbackEvent = callback;
            // Only experience callbacks go on. For any other callback, the marker and callback
            // stay stored but the view is not activated.
            ActorSideDataExperience actorSideDataExperience = this.callbackEvent as ActorSideDataExperience;
            if (actorSideDataExperience == null)
            {
                return;
            }
            ActorHuman actorHuman = actorSideDataExperience.Actor as ActorHuman;
            if (actorHuman)
            {
                this.actorCard.AssignActor(actorHuman);
            }
            // The slots form a grid: 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right, and
            // links point only at active slots. The loop stops at the first inactive or
            // non-level-up slot, and each case reads slots up to index 3, so options needs at
            // least four entries. With three active slots, slot 2 goes right to slot 1 because
            // slot 3 is off.
            for (int i = 0; i < this.options.Length; i++)
            {
                HUDLevelUpDecisionViewOption levelUpOption = this.options[i] as HUDLevelUpDecisionViewOption;
                if (levelUpOption == null || !levelUpOption.gameObject.activeSelf)
                {
                    break;
                }
                Navigation navigation = levelUpOption.Selectable.navigation;
                switch (i)
                {
                    case 0:
                        navigation.selectOnRight = (this.options[1].gameObject.activeSelf ? this.options[1].Selectable : null);
                        navigation.selectOnDown = (this.options[2].gameObject.activeSelf ? this.options[2].Selectable : null);
                        break;
                    case 1:
                        navigation.selectOnDown = (this.options[3].gameObject.activeSelf ? this.options[3].Selectable : null);
                        navigation.selectOnLeft = (this.options[0].gameObject.activeSelf ? this.options[0].Selectable : null);
                        break;
                    case 2:
                        navigation.selectOnUp = (this.options[0].gameObject.activeSelf ? this.options[0].Selectable : null);
                        navigation.selectOnRight = (this.options[3].gameObject.activeSelf ? this.options[3].Selectable : (this.options[1].gameObject.activeSelf ? this.options[1].Selectable : null));
                        break;
                    case 3:
                        navigation.selectOnUp = (this.options[1].gameObject.activeSelf ? this.options[1].Selectable : null);
                        navigation.selectOnLeft = (this.options[2].gameObject.activeSelf ? this.options[2].Selectable : null);
                        break;
                }
                // Navigation is a struct copy, so it must be assigned back for the changes to take
                // effect.
                levelUpOption.Selectable.navigation = navigation;
            }
            this.Activate();
        }

        protected override void OnAddChoice(ChoicePromptHolder.CommunicateChoiceInfo info)
        {
            // Choices are ignored while another view is current.
            if (HUDView.Current && this != HUDView.Current)
            {
                return;
            }
            // Looks for the first inactive slot; when all slots are active, the choice is dropped.
            int freeOptionIndex = -1;
            for (int i = 0; i < this.options.Length; i++)
            {
                if (!this.options[i].gameObject.activeSelf)
                {
                    freeOptionIndex = i;
                    break;
                }
            }
            if (freeOptionIndex == -1)
            {
                return;
            }
            // A free slot that is not a level-up option is left empty.
            HUDLevelUpDecisionViewOption levelUpOption = this.options[freeOptionIndex] as HUDLevelUpDecisionViewOption;
            if (levelUpOption != null)
            {
                levelUpOption.Setup(info);
            }
        }

        [SerializeField]
        private HUDStaffMemberCard actorCard;
    }
}
