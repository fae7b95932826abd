/*
 * Main page of the in-game menu. Its buttons close the menu, open the shared save/load subview in
 * save or load mode, return to the editor, or ask for confirmation before leaving to the main menu
 * or quitting. The pending confirmation is held as its localisation key in confirmationLockit.
 * While that key is set, a performed action confirms it and Cancel hides it, and Confirm acts on
 * whichever key is stored. In testing mode the menu and quit buttons are swapped for a
 * back-to-editor button.
 */
using Base;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class HUDIGMMainSubview : HUDView
    {
        private static readonly string RETURN_CONFIRMATION = "Menu_ReturnConfirmation";

        private static readonly string QUIT_CONFIRMATION = "Menu_QuitConfirmation";

        public override void Awake()
        {
            base.Awake();
            // Unscaled update mode lets these animators keep running regardless of Time.timeScale.
            foreach (Animator animator in base.GetComponentsInChildren<Animator>())
            {
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
            }
        }

        public void OnBackToGameButton()
        {
            // Closing goes through the parent menu view rather than this subview.
            subParent.Deactivate();
        }

        public void OnSaveButton()
        {
            // One subview serves both saving and loading, so its mode is set before it is
            // activated.
            this.saveLoadSubview.IsLoading = false;
            this.subParent.ActivateSubView(this.saveLoadSubview);
        }

        public void OnLoadButton()
        {
            this.saveLoadSubview.IsLoading = true;
            this.subParent.ActivateSubView(this.saveLoadSubview);
        }

        public void OnExitButton()
        {
            this.ShowConfirmationCheck(RETURN_CONFIRMATION);
        }

        public void OnQuitButton()
        {
            this.ShowConfirmationCheck(QUIT_CONFIRMATION);
        }

        private void OnExit()
        {
            SceneLoader.LoadSceneSimple("Menu");
        }

        private void OnQuit()
        {
            Application.Quit();
        }

        public void OnBackFromTestingButton()
        {
            SceneLoader.LoadSceneSimple("ScenarioCreator");
        }

        protected override void OnRefresh()
        {
        }

        protected override void OnActivate()
        {
            // The testing flag shows exactly one way out: the editor button in testing mode, or
            // the main-menu and quit buttons otherwise.
            bool isTestingMode = TempData.GetFlag("TestingMod");
            mainMenuButton.gameObject.SetActive(!isTestingMode);
            backToEditorButton.gameObject.SetActive(isTestingMode);
            quitGameButton.gameObject.SetActive(!isTestingMode);
        }

        protected override void OnDeactivate()
        {
        }

        /// <summary>
        /// Stores the key that Confirm later compares against, and shows the dialog with that key's
        /// localised text.
        /// </summary>
        private void ShowConfirmationCheck(string lockit)
        {
            this.confirmationLockit = lockit;
            this.confirmationParent.SetActive(true);
            this.confirmationText.SetText(GameData.Lang[lockit], true);
        }

        public void HideConfirmationCheck()
        {
            // An empty key is the "no dialog" state that both input handlers check.
            this.confirmationLockit = string.Empty;
            this.confirmationParent.SetActive(false);
        }

        public void Confirm()
        {
            // Any other stored key, including an empty one, does nothing.
            if (this.confirmationLockit == RETURN_CONFIRMATION)
            {
                this.OnExit();
                return;
            }
            if (this.confirmationLockit == QUIT_CONFIRMATION)
            {
                this.OnQuit();
            }
        }

        public override bool TryInvokeOnAction(InputAction.CallbackContext context)
        {
            // While a confirmation is open, a performed action counts as yes and is consumed
            // before the base handler sees it.
            if (!string.IsNullOrEmpty(this.confirmationLockit) && context.performed)
            {
                this.Confirm();
                return true;
            }
            return base.TryInvokeOnAction(context);
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            // While a confirmation is open, a performed Cancel only closes the dialog and leaves
            // the menu page open.
            if (!string.IsNullOrEmpty(this.confirmationLockit) && type == INPT_Cancel && context.performed)
            {
                this.HideConfirmationCheck();
                return true;
            }
            return base.TryInvokeInput(type, context);
        }

        [SerializeField]
        private HUDSaveLoad saveLoadSubview;

        [SerializeField]
        private HUDButton backToEditorButton;

        [SerializeField]
        private HUDButton mainMenuButton;

        [SerializeField]
        private HUDButton quitGameButton;

        [SerializeField]
        private GameObject confirmationParent;

        [SerializeField]
        private TMP_Text confirmationText;

        /// <summary>
        /// Key of the open confirmation; null or empty when none is showing.
        /// </summary>
        private string confirmationLockit;
    }
}
