using System.Text;
using TMPro;
using UnityEngine;
using Base;
using System.Collections;
using System;

namespace FieldHospital{
    /// <summary>
    /// This object manages the resource counter in the top-right corner.
    /// </summary>
    public class HUDGoverningResources : MonoBehaviour
    {   
        [SerializeField]
        string resourceName;
        [SerializeField]
        TMP_Text textValue;
        StringBuilder resourceBuilder;


        /// <summary>
        /// Basic initialization of the sting builder.
        /// </summary>
        void Awake()
        {
            // The builder is pre-filled with three digits so the counter has content before the
            // first update.
            resourceBuilder = new StringBuilder(3);
            resourceBuilder.Append("000");
        }


        /// <summary>
        /// Subscribe to even that can change the resource.
        /// </summary>
        private void OnEnable() {
            Events.Player.State.OnResourceChange.Subscribe(resourceName, OnResourceStateChange);
            // This refreshes right away on enable. The early return inside covers the case where
            // no player exists yet.
            OnResourceStateChange(resourceName);
        }


        /// <summary>
        /// Unsubscribes the resource change event.
        /// </summary>
        private void OnDisable() {
            Events.Player.State.OnResourceChange.Unsubscribe(resourceName, OnResourceStateChange);
        }

        /// <summary>
        /// OnEnable can run before any player is registered, so Start waits for one and then fills
        /// in the first value.
        /// </summary>
        IEnumerator Start() {
            yield return new WaitUntil(() => PlayersManager.PlayersCount > 0);
            OnResourceStateChange(resourceName);
        }


        /// <summary>
        /// Updates the displayed values whenever player resource of this type changes.
        /// </summary>
        void OnResourceStateChange(string resource) {
            if(PlayersManager.PlayersCount <= 0) return;
            // The amount is truncated toward zero to a whole number for display.
            int count = (int)(PlayersManager.GetPlayerAgent<PlayerHuman>(0).Resources.GetAmount(resource));
            TextUtility.FillIntToStringBuilder(resourceBuilder, count, -1, -1, false, '0');
            textValue.SetText(resourceBuilder);
        }
    }
}
