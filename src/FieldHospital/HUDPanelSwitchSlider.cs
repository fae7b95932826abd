using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDPanelSwitchSlider : MonoBehaviour
    {
        #region Enumerators
        // Direction to switch to
        [System.Serializable]
        public enum SwitchDirection {Left, Right}
        #endregion

        // == CONSTANT(S) ==
        /// <summary>The smallest size gap can get</summary>
        private static int BASE_SLIDER_WIDTH = 20;
        
        /// <summary>The smallest size that can be between slider spots</summary>
        private static int BASE_SLIDER_SECTION_WIDTH = 50;

        [SerializeField] private Slider slider;
        [SerializeField] private TMP_Text sliderText;
        [SerializeField] private HUDButton[] btns;

        // So that we don't allocate more every call
        private StringBuilder sliderTextBuilder;

        private int panelCount;

        private RectTransform sliderTransform;
        private void Awake()
        {
            // Capacity 3 fits "0/0". The builder is reused so updates do not allocate new strings.
            sliderTextBuilder = new StringBuilder(3);

            sliderTextBuilder.Append("0/0");

            sliderTransform = slider.GetComponent<RectTransform>();

            // Because it won't work to configure this in inspector
            slider.minValue = 1;
            
            // Hide by default
            SetPanelCount(0);
        }

        /// <summary>
        /// A count of zero or less hides the slider entirely and skips the rest of the setup.
        /// </summary>
        public void SetPanelCount(int count)
        {
            panelCount = count;

            // IF there are no panels
            if (panelCount <= 0)
            {
                // None exist, don't display anything
                slider.gameObject.SetActive(false);
                return;
            }

            // We have panels to show
            slider.gameObject.SetActive(true);

            // A single panel shows only the bar, without the counter text or the arrow buttons.
            bool isMulti = panelCount > 1;

            // Toggle off extra controls if we don't need them
            sliderText.gameObject.SetActive(isMulti);
            // btns needs at least two entries: one per direction.
            btns[0].gameObject.SetActive(isMulti);
            btns[1].gameObject.SetActive(isMulti);

            // Set size based on how many panels to show
            int newWidth = (panelCount - 1) * BASE_SLIDER_SECTION_WIDTH;
            // Example: 5 panels give 4 * 50 = 200. A single panel gives 0, which is raised to the
            // minimum of 20.
            sliderTransform.sizeDelta = new Vector2(Mathf.Max(BASE_SLIDER_WIDTH, newWidth), sliderTransform.sizeDelta.y);

            // Set max value of slider based on how much panels there are
            slider.maxValue = panelCount;
            
            // Must come before RefreshSlider, which refills the same builder with the current
            // position.
            TextUtility.FillIntToStringBuilder(sliderTextBuilder, panelCount, 2);
            
            // Change visual position
            RefreshSlider(1);
        }

        /// <summary>Change visuals of slider based on what panel position is supposed to be selected</summary>
        private void RefreshSlider(int value)
        {
            // The value is set even when the text is hidden, so the bar position stays correct.
            slider.value = value;

            // IF no need to display
            if (!sliderText.gameObject.activeInHierarchy)
            {
                return;
            }
            
            TextUtility.FillIntToStringBuilder(sliderTextBuilder, value);
            sliderText.SetText(sliderTextBuilder);
        }

        /// <summary>Switch in a direction, if possible</summary>
        public void Switch(SwitchDirection direction)
        {
            // The index of slider
            int colorIndex = (int)slider.value;
            
            // The position stays within 1..panelCount and never wraps. Example: Right at 3 of 3
            // stays 3.
            switch (direction)
            {
                case SwitchDirection.Left:
                {
                    colorIndex = Mathf.Max((int)slider.value - 1, 1);
                    break;
                }
                case SwitchDirection.Right:
                {
                    colorIndex = Mathf.Min((int)slider.value + 1, panelCount);
                    break;
                }
            }

            // IF we're gonna move, refresh visuals
            if (colorIndex != slider.value)
            {
                RefreshSlider(colorIndex);
            }
        }
    }
}
