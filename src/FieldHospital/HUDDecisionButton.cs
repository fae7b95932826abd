/*
 * Forwards clicks on the assigned button to the event that toggles the govern decision HUD, adding
 * the listener in Start and removing it in OnDestroy.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDDecisionButton : MonoBehaviour
    {
        [SerializeField] private Button target;

        private void Start()
        {
            target.onClick.AddListener(HandlePressed);
        }

        private void OnDestroy()
        {
            target.onClick.RemoveListener(HandlePressed);
        }

        private void HandlePressed()
        {
            Events.UI.Other.OnGovernDecisionHUDToggle.Invoke();
        }
    }
}
