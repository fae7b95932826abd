/*
 * Shows a compendium sub-item's text by passing its localisation key to a TextLocalised component.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDCompendiumSubconent : MonoBehaviour
    {
        [SerializeField]
        private TextLocalised text;

        [SerializeField]
        private Image image;

        public void SetData(string textKey)
        {
            text.SetText(textKey);
        }
    }
}
