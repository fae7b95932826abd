/*
 * Counts the first player's wounded actors whose "ready_for_operation" parameter is -1 and shows
 * that number in deniedCounter on each refresh. Any action input handled by this view switches the
 * RTS camera to the "AdmissionInterior" custom state.
 */
using System.Text;
using TMPro;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    //================================================================================================================//

    public class HUDBuildingAdmissionView : HUDView
    {
        [SerializeField] private TMP_Text deniedCounter;

        private StringBuilder _builder;
        
        public override void Awake()
        {
            base.Awake();
            // Starts the builder with two characters of content, which OnRefresh then passes to
            // TextUtility.FillIntToStringBuilder to be rewritten with the count.
            _builder = new StringBuilder(2);
            _builder.Append("10");
        }

        protected override void OnActivate()
        {
        }

        protected override void OnRefresh()
        {
            var player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            var woundedActors = player.WoundedActors.Container;
            int count = 0;
            foreach (var woundedActor in woundedActors)
            {
                // Only a value of exactly -1 is counted; every other parameter value is skipped.
                if (woundedActor.GetParam("ready_for_operation") == -1)
                    count++;
            }

            TextUtility.FillIntToStringBuilder(_builder, count);
            deniedCounter.SetText(_builder);

        }

        protected override void OnDeactivate()
        {
        }

        public override void OnAction(InputAction.CallbackContext context)
        {
            base.OnAction(context);
            // The base handling runs first, and then any action toggles the interior camera state.
            GoInside();
        }

        public void GoInside()
        {
            RTSCamera.ToggleCustomState("AdmissionInterior");
        }
    }
}
