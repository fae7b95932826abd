using System;
using System.Collections.Generic;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Video;

namespace FieldHospital
{
    // A number picked between a minimum and a maximum, with optional +/- buttons.
    public class HUDPicker : MonoBehaviour
    {
        /// <summary>
        /// A number picker whose buttons and text refresh together, clamped between Min and Max.
        /// </summary>
        [SerializeField] private TMP_Text valueText;
        [SerializeField] private Button increaseButton;
        [SerializeField] private Button decreaseButton;

        /// <summary>
        /// Guards against adding the button listeners twice.
        /// </summary>
        private bool _initialized;
        private bool _showRange;
        /// <summary>
        /// Text shown before the first refresh.
        /// </summary>
        private string _lastText = "0";

        protected int Min { get; private set; }
        protected int Max { get; private set; }
        protected int Value { get; private set; }

        public event Action OnValueChanged;

        public void ForceInitialize()
        {
            if (_initialized)
            {
                return;
            }
            _initialized = true;
            if (increaseButton != null)
            {
                // Clicks go through ChangeInput, so they obey the clamp and raise OnValueChanged.
                increaseButton.onClick.AddListener(() => ChangeInput(true));
            }
            if (decreaseButton != null)
            {
                decreaseButton.onClick.AddListener(() => ChangeInput(false));
            }
        }

        public void Activate()
        {
            // Activation initializes lazily, so a picker works without a separate ForceInitialize
            // call.
            ForceInitialize();
            RefreshVisuals();
        }

        public void Deactivate()
        {
            // Nothing to release: the buttons keep their listeners for the next activation.
        }

        // Sets the range and the current value without raising OnValueChanged; showRange writes "value/max".
        public void SetIntValueRange(int max, int min, int value, bool showRange = false)
        {
            // Note max comes first; a min above max is lowered to it: SetIntValueRange(5, 8, 3)
            // gives Min 5, Max 5, Value 5.
            Min = Mathf.Min(min, max);
            Max = max;
            _showRange = showRange;
            Value = Mathf.Clamp(value, Min, Max);
            RefreshVisuals();
        }

        public void ForceValue(int value)
        {
            // Not clamped and raises no event, so the value can sit outside the range; with Value
            // above Max, the increase button is disabled.
            Value = value;
            RefreshVisuals();
        }

        public void ChangeInput(bool increase)
        {
            // One step at a time; at a bound the clamp returns the same value and nothing happens:
            // Min 0, Max 3, Value 3, increase gives 3, no event.
            int newValue = Mathf.Clamp(Value + (increase ? 1 : -1), Min, Max);
            if (newValue == Value)
            {
                return;
            }
            Value = newValue;
            RefreshVisuals();
            OnValueChanged?.Invoke();
        }

        public int GetPickedIndex()
        {
            // Zero-based offset from the minimum: Min 2 and Value 5 give 3.
            return Value - Min;
        }

        public void FillLastTextInto(TMP_Text text)
        {
            text.SetText(_lastText);
        }

        protected virtual void RefreshVisuals()
        {
            // With showRange, Value 4 and Max 10 give "4/10".
            _lastText = _showRange ? Value + "/" + Max : Value.ToString();
            if (valueText != null)
            {
                valueText.SetText(_lastText);
            }
            if (increaseButton != null)
            {
                increaseButton.interactable = Value < Max;
            }
            if (decreaseButton != null)
            {
                decreaseButton.interactable = Value > Min;
            }
        }
    }

    // A picker that also shows what is left over (maximum minus the picked value).
    public class HUDDoublePicker : HUDPicker
    {
        [SerializeField] private TMP_Text remainingText;

        protected override void RefreshVisuals()
        {
            base.RefreshVisuals();
            if (remainingText != null)
            {
                // Max 10 and Value 4 show "6".
                remainingText.SetText((Max - Value).ToString());
            }
        }
    }

    // One entry of the options menu: left/right steps through the values of an int option.
    public class HUDPickerOptions : HUDControllableElement
    {
        [SerializeField] private string optionKey;
        [SerializeField] private string[] valueNames;
        [SerializeField] private TMP_Text valueText;
        [SerializeField] private bool pcOnly;

        public event Action<string> OnOptionSelected;
        public event Action OnOptionDeselected;

        public string OptionKey => optionKey;
        /// <summary>
        /// PC-only options count as invalid while a gamepad is in use.
        /// </summary>
        public bool IsValid => !(pcOnly && PlayerAgentBase.GamepadInUse);

        public void RefreshOptionPicker()
        {
            int index = GameOptions.GetIntOption(optionKey);
            // An index outside the names leaves the text as it was; the name is a key into
            // GameData.Lang.
            if (valueText != null && valueNames != null && index >= 0 && index < valueNames.Length)
            {
                valueText.SetText(GameData.Lang[valueNames[index]]);
            }
        }

        public void ChangeValue(bool next)
        {
            if (valueNames == null || valueNames.Length == 0)
            {
                return;
            }
            // Wraps both ways: with three names, next from 2 gives (3 + 3) % 3 = 0 and previous
            // from 0 gives (-1 + 3) % 3 = 2.
            int index = GameOptions.GetIntOption(optionKey) + (next ? 1 : -1);
            index = (index + valueNames.Length) % valueNames.Length;
            GameOptions.SetIntOption(optionKey, index);
            RefreshOptionPicker();
        }

        public override void Activate()
        {
            RefreshOptionPicker();
        }

        public override void Deactivate()
        {
            // Nothing to release: GameOptions holds the value as soon as it changes.
        }

        public override void Refresh()
        {
            RefreshOptionPicker();
        }

        public override void OnAction(InputAction.CallbackContext context)
        {
            // Only the performed phase steps, so one press moves one value.
            if (context.performed)
            {
                ChangeValue(true);
            }
        }

        public override void OnInput(string id, InputAction.CallbackContext context)
        {
            // An option answers only the action and left/right navigation.
        }

        public override void OnNavigate(Vector2 delta, bool dPad)
        {
            // Horizontal input changes the value instead of moving focus; vertical input navigates
            // as usual.
            if (IsInputHorizontal(delta))
            {
                ChangeValue(delta.x > 0f);
                return;
            }
            base.OnNavigate(delta, dPad);
        }

        public override void Select(bool withMouse)
        {
            base.Select(withMouse);
            // Raised after base.Select, so listeners see IsSelected true.
            OnOptionSelected?.Invoke(optionKey);
        }

        public override void Deselect()
        {
            base.Deselect();
            OnOptionDeselected?.Invoke();
        }
    }

    // Slides a panel between its hidden and shown position.
    public class HUDHoverSlide : MonoBehaviour
    {
        [SerializeField] private RectTransform target;
        [SerializeField] private Vector2 shownOffset;
        [SerializeField] private float speed = 10f;

        private Vector2 _hiddenPosition;
        /// <summary>
        /// The hidden position is taken from the panel on its first Update and never again.
        /// </summary>
        private bool _positionKnown;

        public bool IsSliding { get; private set; }

        public event Action<bool> OnSliderStateChanged;

        public void ToggleSlide()
        {
            ToggleSlide(!IsSliding);
        }

        public void ToggleSlide(bool slide)
        {
            // Setting the current state again changes nothing and raises no event.
            if (IsSliding == slide)
            {
                return;
            }
            IsSliding = slide;
            OnSliderStateChanged?.Invoke(slide);
        }

        private void Update()
        {
            RectTransform rect = target != null ? target : transform as RectTransform;
            if (rect == null)
            {
                return;
            }
            if (!_positionKnown)
            {
                _positionKnown = true;
                _hiddenPosition = rect.anchoredPosition;
            }
            Vector2 goal = IsSliding ? _hiddenPosition + shownOffset : _hiddenPosition;
            // Eases a fraction of the remaining distance each frame using unscaled time, so it
            // still moves while timeScale is 0: speed 10 at 0.016 s covers 16%, and a frame of 0.1
            // s or more snaps to the goal.
            rect.anchoredPosition = Vector2.Lerp(rect.anchoredPosition, goal, Mathf.Clamp01(Time.unscaledDeltaTime * speed));
        }
    }

    // Shows a small count as a sprite (one per count) and/or a number.
    public class HUDCounterImage : MonoBehaviour
    {
        [SerializeField] private Image image;
        [SerializeField] private Sprite[] counterSprites;
        [SerializeField] private TMP_Text counterText;

        public void SetCounterState(int count)
        {
            if (image != null && counterSprites != null && counterSprites.Length > 0)
            {
                // Counts past the sprites use the last one and negative counts the first: five
                // sprites and count 7 give index 4.
                image.sprite = counterSprites[Mathf.Clamp(count, 0, counterSprites.Length - 1)];
            }
            if (counterText != null)
            {
                // The text shows the raw count, unclamped.
                counterText.SetText(count.ToString());
            }
        }
    }

    // A scroll element placed by hand in the scroll view (not pooled): ClearContents leaves such lists alone.
    public class HUDScrollAutoElement : HUDScrollElement
    {
        public override void Deselect()
        {
            // Selecting it shows no helper, so there is nothing to hide.
        }

        public override void OnAction(string id)
        {
            // Any input id counts as a click.
            OnClick();
        }
    }

    // The HUD's video surface for cinematics.
    public class HUDVideo : MonoBehaviour
    {
        [SerializeField] private VideoPlayer videoPlayer;

        public static VideoPlayer VideoPlayer { get; private set; }

        private void Awake()
        {
            // A single static reference; the last HUDVideo to wake wins.
            VideoPlayer = videoPlayer != null ? videoPlayer : GetComponent<VideoPlayer>();
        }

        private void OnDestroy()
        {
            // Cleared only while it still points at this object's player, so destroying an older
            // HUDVideo does not erase a newer one.
            if (VideoPlayer == videoPlayer || VideoPlayer == GetComponent<VideoPlayer>())
            {
                VideoPlayer = null;
            }
        }
    }

    [CreateAssetMenu(menuName = "FieldHospital/Credits Config")]
    public class CreditsConfig : ScriptableObject
    {
        public GameObject companyPrefab;
        public GameObject categoryPrefab;
        public GameObject personPrefab;
    }

    // One company's block in the credits: a header, then each category with its people.
    public class CreditsCompany : MonoBehaviour
    {
        [Serializable]
        public struct Category
        {
            public string title;
            public string[] people;
        }

        [SerializeField] private string companyName;
        [SerializeField] private List<Category> categories = new List<Category>();

        public void GenerateCreditsCategory(CreditsConfig config)
        {
            AddLine(config.companyPrefab, companyName);
            // Lines come out in order: the company header, then each category title followed by
            // its people.
            foreach (Category category in categories)
            {
                AddLine(config.categoryPrefab, category.title);
                foreach (string person in category.people)
                {
                    AddLine(config.personPrefab, person);
                }
            }
        }

        private void AddLine(GameObject prefab, string text)
        {
            // A missing prefab or empty text adds no line; lines become children in the order they
            // are added.
            if (prefab == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            GameObject line = Instantiate(prefab, transform);
            TMP_Text label = line.GetComponentInChildren<TMP_Text>();
            if (label != null)
            {
                label.SetText(text);
            }
        }
    }

    [Serializable]
    internal struct AppNews
    {
        public int appid;
        public NewsItems[] newsitems;
        public int count;
    }

    // The screen aspect closest to the current resolution, for layouts tuned per aspect.
    public static class CanvasUtility
    {
        public enum ScreenAspect
        {
            SixteenToNine,
            SixteenToTen,
            TwentyOneToNine
        }

        /// <summary>
        /// Same order as ScreenAspect, so the winning index casts straight to the enum.
        /// </summary>
        private static readonly float[] Ratios = { 16f / 9f, 16f / 10f, 21f / 9f };

        public static ScreenAspect GetClosestScreenAspect()
        {
            // A zero height falls back to 16:9, giving SixteenToNine.
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : Ratios[0];
            int closest = 0;
            for (int i = 1; i < Ratios.Length; i++)
            {
                // Strict comparison keeps the earlier aspect on a tie: 2560x1080 (2.37) gives
                // TwentyOneToNine, and 1280x1024 (1.25) gives SixteenToTen.
                if (Mathf.Abs(Ratios[i] - aspect) < Mathf.Abs(Ratios[closest] - aspect))
                {
                    closest = i;
                }
            }
            return (ScreenAspect)closest;
        }
    }
}
