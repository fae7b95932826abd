/*
 * Manages the global map overlay, which is shown and hidden by the camera's custom state.
 * Initialize subscribes to camera state changes for the object's whole lifetime and hides the
 * object. While the object is enabled, it also rebuilds the button row's layout whenever the
 * controller state or the language changes.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDScoutingGlobalMapHelper : MonoBehaviour, IHUDInitializable
    {
        /// <summary>
        /// Pairs a squad button with a flag that forces its layout to be rebuilt when it is shown.
        /// </summary>
        [Serializable]
        private struct Squadbutton
        {
            public RectTransform buttonRect;
            public bool needRebuild;
        }

        [SerializeField]
        private RectTransform buttonsParent;
        [SerializeField]
        private List<Squadbutton> SquadButtons;
        public bool DontInitialize => false;

        /// <summary>
        /// This subscription stays in place while the object is disabled, because
        /// OnCameraStateToggle is what enables it again.
        /// </summary>
        public void Initialize()
        {
            Base.Events.Generic.Camera.OnCameraCustomStateChange += OnCameraStateToggle;
            gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            Base.Events.Generic.OnControllerStateChange += RefreshButtonsLine;
            Base.Events.Generic.OnLanguageChanged += RefreshButtonsLine;
        }

        private void OnDisable()
        {
            Base.Events.Generic.OnControllerStateChange -= RefreshButtonsLine;
            Base.Events.Generic.OnLanguageChanged -= RefreshButtonsLine;
        }

        private void OnDestroy()
        {
            Base.Events.Generic.Camera.OnCameraCustomStateChange -= OnCameraStateToggle;
        }

        public void OnExitButton()
        {
            RTSCamera.ToggleCustomState("GlobalMap");
        }

        public void OnSquadsButton()
        {
            MonoSingleton<GlobalMapManager>.Instance.SelectAnySquad();
        }

        /// <summary>
        /// "GlobalMap" shows the overlay, hides the simple UI and shows the clock. Squad buttons
        /// are visible only when at least one squad exists. Any other non-empty state hides only
        /// this overlay. An empty state also brings the simple UI back.
        /// </summary>
        private void OnCameraStateToggle(string state)
        {
            if (state == "GlobalMap")
            {
                gameObject.SetActive(true);
                Base.Events.Generic.UI.OnToggleSimple(false);
                Base.Events.Generic.UI.OnToggleClock(true);
                PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
                bool _anySquadActive = MonoSingleton<GlobalMapManager>.Instance.GetSquadCount() > 0;
                foreach (Squadbutton squadbutton in SquadButtons)
                {
                    squadbutton.buttonRect.gameObject.SetActive(_anySquadActive);
                    if (_anySquadActive && squadbutton.needRebuild)
                    {
                        LayoutRebuilder.ForceRebuildLayoutImmediate(squadbutton.buttonRect);
                    }
                }
                RefreshButtonsLine();

                return;
            }
            if (!String.IsNullOrEmpty(state))
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(false);
                Base.Events.Generic.UI.OnToggleSimple(true);
            }
        }

        private void RefreshButtonsLine()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(buttonsParent);
        }
    }
}
