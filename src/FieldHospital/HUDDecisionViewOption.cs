/*
 * One answer button in a decision view. It shows a choice's header, preview header and
 * description, marks the default choice, and locks choices that carry locked text. The owning view
 * calls Setup to fill and show it, Toggle(false) to hide and clear it, and ForceRebuild after
 * activation; UpdateTimer receives the seconds left. A click reaches the parent view only when the
 * option is unlocked, and selection fades a canvas group in or out over unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;
using Base;
using Base.GenericEvents;

namespace FieldHospital
{
    public class HUDDecisionViewOption : MonoBehaviour, IHUDInitializable
    {
        private const float ALPHA_NOT_SELECTED = 0f;

        [SerializeField]
        protected TextFormattable header = null;
        [SerializeField]
        protected TextFormattable previewHeader = null;
        [SerializeField]
        protected TextFormattable description = null;
        [SerializeField]
        protected Image defaultChoiceMarker = null;

        [SerializeField]
        private GameObject lockedOptionMarker = null;
        [SerializeField]
        private GameObject lockedOptionAdditionalMarker = null;
        [SerializeField]
        private TextFormattable lockedOptionText = null;

        [SerializeField]
        private CanvasGroup selectionCanvasGroup = null;

        /// <summary>
        /// Alpha the selection highlight moves toward. It is set by OnSelect and OnDeselect and
        /// reset on enable and in Setup.
        /// </summary>
        private float _alphaTarget = 0f;

        private ChoicePromptHolder.CommunicateChoiceInfo _lastInfo;

        private HUDDecisionViewBase _parent;

        public HUDButton Button { get; private set; }
        public Selectable Selectable { get; private set; }

        protected bool Unlocked = false;

        public bool IsDeafult => _lastInfo.isDefault;

        private void Update()
        {
            if (selectionCanvasGroup == null)
            {
                return;
            }
            if (!Mathf.Approximately(selectionCanvasGroup.alpha, _alphaTarget))
            {
                // Moves 5 alpha units per unscaled second, so a full fade from 0 to 1 takes 0.2 s
                // even while the game is paused.
                selectionCanvasGroup.alpha = Mathf.MoveTowards(selectionCanvasGroup.alpha, _alphaTarget, Time.unscaledDeltaTime * 5f);
            }
        }

        private void OnEnable()
        {
            _alphaTarget = ALPHA_NOT_SELECTED;
        }

        public bool DontInitialize => false;

        public void Initialize()
        {
            // Searches upward from this object, so the option must sit under a HUDDecisionViewBase
            // for OnClick to reach a view.
            _parent = GetComponentInParent<HUDDecisionViewBase>();
            Button = GetComponent<HUDButton>();
            Selectable = GetComponent<Selectable>();
        }

        public void Toggle(bool state)
        {
            if ((bool)selectionCanvasGroup)
            {
                // The highlight group is shown only when there is description text, which is why
                // Setup sets the description before calling Toggle.
                if (!string.IsNullOrEmpty(description.text))
                {
                    selectionCanvasGroup.gameObject.SetActive(state);
                }
                else
                {
                    selectionCanvasGroup.gameObject.SetActive(false);
                }
            }
            gameObject.SetActive(state);
            // Hiding also wipes the stored choice and locks the option, so a hidden option keeps
            // no choice data.
            if (!state)
            {
                Clear();
            }
        }

        public void OnClick()
        {
            if (Unlocked)
            {
                _parent.OnPromptOption(this);
            }
        }

        public void UpdateTimer(float timeRemaining)
        {
            // Only the default choice fades in its marker as time runs out.
            if (!_lastInfo.isDefault)
            {
                return;
            }
            // Maps 10 s or more to alpha 0 and 3 s or less to alpha 1. For example, 6.5 s gives
            // (6.5 - 3) / 7 = 0.5, so 1 - 0.5 = alpha 0.5.
            float timing = Mathf.Clamp(timeRemaining, 3f, 10f) - 3f;
            timing /= 7f;
            timing = 1f - timing;
            if ((bool)defaultChoiceMarker)
            {
                defaultChoiceMarker.color = new Color(1f, 1f, 1f, timing);
            }
        }

        public void OnSelect()
        {
            _alphaTarget = 1f;
        }

        public void OnDeselect()
        {
            _alphaTarget = ALPHA_NOT_SELECTED;
        }

        public void Setup(ChoicePromptHolder.CommunicateChoiceInfo info)
        {
            if ((bool)selectionCanvasGroup)
            {
                selectionCanvasGroup.alpha = _alphaTarget = ALPHA_NOT_SELECTED;
            }
            _lastInfo = info;
            header.SetText(info.header);
            previewHeader.SetText(info.header);
            description.SetText(info.contents);
            if ((bool)defaultChoiceMarker)
            {
                defaultChoiceMarker.gameObject.SetActive(info.isDefault);
                // The marker starts transparent and is faded in by UpdateTimer.
                defaultChoiceMarker.color = new Color(1f, 1f, 1f, 0f);
            }
            // A null or empty locked text unlocks the choice; any text locks it and shows both
            // lock markers.
            if (string.IsNullOrEmpty(info.lockedText))
            {
                Unlocked = true;
                if ((bool)lockedOptionMarker)
                {
                    lockedOptionMarker.SetActive(value: false);
                }
                if ((bool)lockedOptionAdditionalMarker)
                {
                    lockedOptionAdditionalMarker.SetActive(value: false);
                }
            }
            else
            {
                Unlocked = false;
                if ((bool)lockedOptionMarker)
                {
                    lockedOptionMarker.SetActive(value: true);
                }
                if ((bool)lockedOptionAdditionalMarker)
                {
                    lockedOptionAdditionalMarker.SetActive(value: true);
                }
                if ((bool)lockedOptionText)
                {
                    lockedOptionText.SetText(info.lockedText);
                }
            }
            OnSetup(info);
            // Called last so the subclass setup and the new description are in place before the
            // option is shown.
            Toggle(state: true);
        }

        public void ForceRebuild()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(previewHeader.transform.parent as RectTransform);
        }

        public void Clear()
        {
            _lastInfo = default(ChoicePromptHolder.CommunicateChoiceInfo);
            Unlocked = false;
        }

        protected virtual void OnSetup(ChoicePromptHolder.CommunicateChoiceInfo info)
        {
        }
    }
}
