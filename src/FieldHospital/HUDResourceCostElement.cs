/*
 * Shows a resource icon and a required amount coloured by whether player 0 can afford it. The
 * label is a fixed "<color=#RRGGBB>NNNN</color>" template held in one StringBuilder: the colour
 * code and the digits are overwritten in place by index, and the builder is passed to
 * TMP_Text.SetText.
 */
using Base;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDResourceCostElement : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private Image resourceIcon;
        [SerializeField] private TMP_Text resourceValue;
        [SerializeField] private Color errorColor;

        private StringBuilder _builder;

        private string _colorCodeNormal;
        private string _colorCodeError;
        /// <summary>
        /// "&lt;color=#" takes 8 characters, so the colour code starts at index 8, and
        /// "&lt;color=#FFFFFF&gt;" takes 15, so the four placeholder digits start at 15.
        /// </summary>
        private const int colorCharID = 8;
        private const int requiredCountCharID = 15;

        public bool canAfford;

        public PoolableObject Poolable { get; private set; }
        private void Awake()
        {
            string originalText = "<color=#FFFFFF>9999</color>";
            _builder = new StringBuilder(originalText.Length);
            _builder.Append(originalText);

            _colorCodeNormal = "FFFFFF";
            _colorCodeError = errorColor.ColorToHash();
        }

        public void SetResource(string resource, int required)
        {
            int current = (int)((PlayerGameAgent)PlayersManager.GetPlayerAgent(0)).Resources[resource];

            // canAfford stays public after the call so that callers can read the result of the
            // last SetResource.
            canAfford = current >= required;
            string colorCode = canAfford ? _colorCodeNormal : _colorCodeError;
            for(int i = 0;i< colorCode.Length;i++)
            {
                _builder[colorCharID + i] = colorCode[i];
            }

            // The digits are written into the span from index 15 to 18, which holds the "9999"
            // placeholder.
            _builder.FillIntToStringBuilder(required, requiredCountCharID, requiredCountCharID + 3);
            resourceValue.SetText(_builder);

            resourceIcon.sprite = IconContainer.FindIcon(resource);
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
    }
}
