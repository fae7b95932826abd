/*
 * Lets any UI object push its own button legend onto the scene's HUDControllerLegend while it is
 * enabled and pop it when disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    [Serializable]
    public class ButtonLegend
    {
        [SerializeField] private Base.LocalisedString description;

        [SerializeField, InputMapping("UI")]
        private string buttonID;

        public Base.LocalisedString Description => description;
        public string ButtonID => buttonID;
    }

    public class HUDControllerLegendHelper : MonoBehaviour
    {
        [SerializeField] private List<ButtonLegend> buttons;

        private HUDControllerLegend controllerLegend;

        private void Awake()
        {
            // Searches from the root of this hierarchy and includes inactive objects, so the
            // legend is found even while it is disabled.
            controllerLegend = transform.root.GetComponentInChildren<HUDControllerLegend>(true);
        }

        private void OnEnable()
        {
            controllerLegend.RegisterKeys(buttons);
        }

        private void OnDisable()
        {
            // Pops whatever is on top, so enable and disable pairs must nest for the right legend
            // to be removed.
            controllerLegend.RemoveLast();
        }
    }
}
