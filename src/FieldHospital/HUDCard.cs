/*
 * Provides the shared behaviour of pooled HUD cards inside a HUDCardView: a scale animation that
 * enlarges the selected card, a Regular, Positive or Negative state shown through marker objects,
 * a progress bar with percentage or time text, and click handling with a sound. Subclasses supply
 * the context object, cleanup on dispose, input handling and a tie-break order, while CompareTo
 * orders cards by state first. State changes report back to the parent view through CountCards,
 * and actions through OnCardAction.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Base;
using UnityEngine.Events;

namespace FieldHospital
{
    public abstract class HUDCard : HUDControllableElement, IAutoPoolable, IComparable, ITutorialMarkable
    {
        public enum CardState
        {
            Regular,
            Positive,
            Negative,
        }

        [SerializeField]
        protected TMP_Text cardName;
        [SerializeField]
        protected Image cardBackground;
        [SerializeField]
        protected Image cardIcon;
        [SerializeField]
        protected GameObject progressParent;
        [SerializeField]
        protected GameObject noProgressParent;
        [SerializeField]
        protected TMP_Text progressText;
        [SerializeField]
        protected Slider progressBar;
        [SerializeField]
        protected Image noProgressImage;
        [SerializeField]
        protected GameObject markerBadParent;
        [SerializeField]
        protected TMP_Text markerBadText;
        [SerializeField]
        protected GameObject markerGoodParent;
        [SerializeField]
        protected TMP_Text markerGoodText;
        [SerializeField]
        private ClickSound buttonClickSound = ClickSound.UIClick;
        [SerializeField]
        private string clickSoundCustom;
        private string _clickSound;

        /// <summary>
        /// Reused for the progress text and pre-filled with six-character templates, so updates
        /// write digits into them rather than building new strings.
        /// </summary>
        private StringBuilder timeBuilder;
        private StringBuilder percentageBuilder;

        private const float SELECTED_SCALE = 1.4f;

        public abstract object Context { get; }

        protected abstract void OnDispose();

        protected abstract void OnInputPerformed(string id);

        protected abstract bool ShouldBeBefore(HUDCard other);

        /// <summary>
        /// The scale that Update eases toward: 1 normally and 1.4 while selected.
        /// </summary>
        private float _targetScale;

        public PoolableObject Poolable { get; private set; }

        #region Callbacks
        public HUDCardView CardParent => (HUDCardView)ParentView;
        public string Marker { get; private set; }
        public int ChildIndex { get; private set; }
        public GameObject Parent => transform.parent.gameObject;
        #endregion

        private void Awake()
        {
            timeBuilder = new StringBuilder("000:00", 6);
            percentageBuilder = new StringBuilder("100.0%", 6);

            _targetScale = 1f;
            transform.localScale = Vector3.one * _targetScale;
            var tutorialMarker = GetComponent<TutorialMarker>();
            if(tutorialMarker)
            {
                Marker = tutorialMarker.Marker;
                return;
            }
            Marker = "";
        }

        /// <summary>
        /// Resets the scale at once so a card reused from the pool doesn't shrink from its selected
        /// size.
        /// </summary>
        private void OnDisable()
        {
            _targetScale = 1f;
            transform.localScale = Vector3.one;
        }

        public void SetCardID(int id)
        {
            ChildIndex = id;
        }

        /// <summary>
        /// Passes this card's parent view on to every child controllable element other than itself,
        /// and resolves the click sound name once.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            foreach (var element in GetComponentsInChildren<HUDControllableElement>(true))
            {
                if (element == this)
                    continue;
                element.TryInitialize();
                element.SetParent(ParentView);
            }
            _clickSound = GetClickSoundAsString(buttonClickSound);
        }

        public CardState State { get; private set; }

        /// <summary>
        /// Subclass cleanup runs before the card goes back to the pool, so references such as the
        /// assigned human are cleared first.
        /// </summary>
        public void Dispose()
        {
            OnDispose();
            ObjectPool.ReturnToPool(Poolable);
        }

        protected virtual void Update()
        {
            transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * _targetScale, Time.unscaledDeltaTime * 10f);
        }

        public override void SetParent(HUDView parent)
        {
            base.SetParent(parent);
            TryInitialize();
        }

        /// <summary>
        /// Every activation resets the card to Regular and hides the progress area.
        /// </summary>
        public override void Activate()
        {
            SetState(CardState.Regular);
            
            ToggleProgress(false);
            
        }

        public override void Deactivate()
        {
        }

        public override void Refresh()
        {
        }

        /// <summary>
        /// Moving to the last sibling draws the card above its neighbours while it grows to 1.4
        /// times its size.
        /// </summary>
        public override void Select(bool withMouse)
        {
            transform.SetAsLastSibling();
            _targetScale = SELECTED_SCALE;
            OnHover();
        }

        public virtual void DeselectCard()
        {
            _targetScale = 1f;
        }

        public override void Deselect()
        {
        }

        public virtual void OnAction()
        {
            CardParent.OnCardAction(this);
        }

        public override void OnInput(string id, InputAction.CallbackContext context)
        {
            if (!context.performed)
                return;

            OnInputPerformed(id);
        }

        protected override void OnDehover()
        {
            base.OnDehover();
        }

        /// <summary>
        /// Only the performed phase acts, so one press triggers one action and one sound.
        /// </summary>
        public override void OnAction(InputAction.CallbackContext context)
        {
            if (!context.performed)
                return;
            OnAction();
            PlayClickSound();
        }

        /// <summary>
        /// A custom FMOD event path, when set, takes the place of the enum-mapped sound.
        /// </summary>
        private void PlayClickSound()
        {
            if(string.IsNullOrEmpty(clickSoundCustom))
            {
                if (!string.IsNullOrEmpty(_clickSound))
                    SceneAudioManager.Play2DSound(_clickSound);
            }
            else
            {
                FMODUnity.RuntimeManager.PlayOneShot(clickSoundCustom);
            }
        }

        /// <summary>
        /// Requires the parent view to be a HUDCardView, since CountCards is called through the
        /// CardParent cast.
        /// </summary>
        public void SetState(CardState state)
        {
            State = state;

            if (markerBadParent)
            {
                markerBadParent.SetActive(state == CardState.Negative);
            }
            if (markerGoodParent)
            {
                markerGoodParent.SetActive(state == CardState.Positive);
            }
            CardParent.CountCards();
        }

        /// <summary>
        /// The no-progress image is shown only when a sprite is passed and is hidden otherwise.
        /// </summary>
        protected void ToggleProgress(bool state, Sprite image = null)
        {
            if (progressParent)
            {
                progressParent.SetActive(state);
            }
            if (noProgressParent)
            {
                noProgressParent.SetActive(!state);
            }
            if (noProgressImage != null)
            {
                if(image == null)
                {
                    noProgressImage.gameObject.SetActive(false);
                }
                else
                {
                    noProgressImage.gameObject.SetActive(true);
                    noProgressImage.sprite = image;
                }               
            }
        }

        /// <summary>
        /// percent is a 0 to 1 fraction; a negative value hides the bar. With a negative
        /// timeRemaining the text shows the percentage split into whole and tenth parts, so 0.456
        /// gives 45 and 6. Otherwise seconds are split into minutes and seconds, so 125 gives 2 and
        /// 5.
        /// </summary>
        protected void SetProgress(float percent, int timeRemaining = -1)
        {
            if (percent < 0f)
            {
                progressBar.gameObject.SetActive(false);
            }
            else
            {
                if (!progressBar.gameObject.activeSelf)
                {
                    progressBar.gameObject.SetActive(true);
                }

                progressBar.value = percent;
                // Without a text field only the bar value is updated.
                if (!progressText)
                {
                    return;
                }

                if (!progressText.gameObject.activeSelf)
                {
                    progressText.gameObject.SetActive(true);
                }

                if (timeRemaining < 0)
                {
                    int i = (int)(percent * 100f);
                    int j = (int)(percent * 1000f) % 10;
                    TextUtility.FillIntToStringBuilder(percentageBuilder, i, -1, 2);
                    TextUtility.FillIntToStringBuilder(percentageBuilder, j, 4, 4, false, '0');
                    progressText.SetText(percentageBuilder);
                }
                else
                {
                    int i = timeRemaining / 60;
                    int j = timeRemaining % 60;
                    TextUtility.FillIntToStringBuilder(timeBuilder, i, -1, 2);
                    TextUtility.FillIntToStringBuilder(timeBuilder, j, 4, 5, false, '0');
                    progressText.SetText(timeBuilder);
                }
            }
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        /// <summary>
        /// Never returns 0 for two cards. Cards in the same state defer to ShouldBeBefore, which
        /// gives 1 when true. Otherwise the card with the lower state value gets 1, so a Regular
        /// card compared with a Negative one gives 1 and the reverse gives -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is HUDCard other))
            {
                return 0;
            }

            if (State == other.State)
            {
                return ShouldBeBefore(other) ? 1 : -1;
            }
            return State <= other.State ? 1 : -1;
        }
    }
}
