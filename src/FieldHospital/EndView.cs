/*
 * Base view for the end-of-game screens. Awake creates the PlayerUI instance, Initialize loads the
 * attached report, and OnDestroy flushes the registered players. Performed Action input goes to
 * the virtual OnAction and performed Cancel input returns to the main menu; any other input falls
 * through to the base view.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class EndView : HUDAutoView
    {
        [SerializeField] private EndRaport endRaport;

        public override void Awake()
        {
            base.Awake();
            
            PlayerUI.CreateInstance();
        }

        public override void Initialize()
        {
            base.Initialize();
            endRaport.LoadReport();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            Base.PlayersManager.FlushPlayers();
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            // Only the performed phase is consumed here, so started and canceled callbacks reach
            // the base handler.
            if (context.performed)
            {
                if (type == INPT_Action)
                {
                    OnAction();
                    return true;
                }
                if (type == INPT_Cancel)
                {
                    LoadMainMenu();
                    return true;
                }
            }
            
            return base.TryInvokeInput(type, context);
        }

        public void LoadMainMenu()
        {
            Base.SceneLoader.LoadSceneSimple("Menu");
        }

        /// <summary>
        /// Empty by default, so Action input is swallowed unless a subclass overrides this.
        /// </summary>
        public virtual void OnAction() {}

    }
}
