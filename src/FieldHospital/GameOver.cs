/*
 * Game-over screen built on EndView. Awake shows a localized reason read from TempData, and
 * Activate reveals the memorial stone with its effects when it has data. The save/load subview
 * stays hidden until Action forces it open in loading mode, and Cancel closes it before the base
 * Cancel can leave for the menu.
 */
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class GameOver : EndView
    {
        [SerializeField] private HUDSaveLoad saveLoadSubview;
        [SerializeField] private TMP_Text gameOverReason;
        [SerializeField] private HUDMemorialView memorialStone;

        /// <summary>
        /// With no default subview, the save/load panel appears only when OnAction forces it.
        /// </summary>
        protected override bool ShouldActivateDefaultSubview => false;

        public override void Awake()
        {
            base.Awake();

            var match = global::FSM.TempData.GetString("GameOverReason");
            
            // An empty or missing stored reason falls back to the morale reason key.
            gameOverReason.text = GameData.Lang[string.IsNullOrEmpty(match) ? "GameOverReason_morale" : match];
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            Base.PlayersManager.FlushPlayers();
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (context.performed)
            {
                // This check comes before the base handler, so Cancel while loading steps back out
                // of the panel instead of going to the main menu.
                if (saveLoadSubview.isActiveAndEnabled && type == INPT_Cancel)
                {
                    saveLoadSubview.BackToSubViewParent();
                    return true;
                }
            }
            
            return base.TryInvokeInput(type, context);
        }

        public override void OnAction()
        {
            // The loading flag is set before activation, so the panel opens in load mode rather
            // than save mode.
            saveLoadSubview.IsLoading = true;
            
            ForceActivateSubview(saveLoadSubview);
        }

        public override void Activate()
        {
            base.Activate();

            // The stone and its effects appear only when FillData reports success; otherwise the
            // stone keeps its current active state.
            if (memorialStone.FillData())
            {
                memorialStone.gameObject.SetActive(true);
                foreach (var fx in memorialStone.ActivateEffects)
                {
                    fx.Activate();
                }
            }
        }
    }
}
