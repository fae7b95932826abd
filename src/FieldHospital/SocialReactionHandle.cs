/*
 * One pooled social reaction bubble placed above a person. Initialize parents it to the person's
 * icon position, stores its sprite and texts, and starts a lifetime timer. Update counts the timer
 * down with DayTimeController's time flow, and at zero removes the reaction from
 * SocialReactionsManager and returns the object to its pool. While enabled the bubble is
 * registered through the HUD icon events, and a language change ends it at once.
 */
using UnityEngine;
using Base;

namespace FieldHospital
{
    public class SocialReactionHandle : MonoBehaviour, IHUDIcon
    {
        #region HUD icon

        private PoolableObject poolObj;
        private Sprite icon;

        public Sprite IconSprite { get; private set; }
        public Color IconTint { get; }
        public string IconPool => "HUD_IconSocialReaction";
        public Transform IconPosition => transform;
        public float IconScale => 1f;
        public Vector3 IconOffset => Vector3.zero;
        public int IconParentId => 0;

        #endregion

        private const int DefaultTextLength = 15;

        [System.NonSerialized] private float timer;
        [System.NonSerialized] public string ReactionText;
        [System.NonSerialized] public string PersonName;

        public SocialReactionInstance Instance;

        private void OnClose(SocialReactionHandle bubble)
        {
            if (this != bubble)
            {
                return;
            }

            MonoSingleton<SocialReactionsManager>.Instance.RemoveSocialReaction(this);

            ObjectPool.ReturnToPool(poolObj);
        }

        public void Initialize(PoolableObject poolBubbleObject, float timeToSet, Sprite iconSprite, SocialReactionInstance instance)
        {
            Instance = instance;
            poolObj = poolBubbleObject;
            transform.SetParent(instance.Human.IconPosition);
            transform.LocalReset();
            transform.localPosition = instance.Human.IconOffset;
            IconSprite = iconSprite;
            ReactionText = instance.GetText();
            PersonName = instance.Human.ToStringShort();

            // Longer text stays up longer: a 30-character text with timeToSet 2 gives 2 * 30 / 15
            // = 4.
            var extra = (float) ReactionText.Length / DefaultTextLength;

            // A negative time sets the timer to 0, so the bubble closes on its next Update.
            if (timeToSet >= 0)
            {
                timer = timeToSet * extra;
            }
            else
            {
                timer = 0;
            }

            Base.Events.Generic.OnLanguageChanged += OnLanguageChanged;
            Events.UI.Icons.OnRequest.Invoke(this);
            Events.UI.Icons.OnRefresh.Invoke(this);
        }

        private void OnDisable()
        {
            Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;

            Events.UI.Icons.OnDispose.Invoke(this);
        }

        private void OnLanguageChanged()
        {
            // Zeroing the timer makes the next Update close the bubble.
            timer = 0;
        }

        private void Update()
        {
            if (timer <= 0)
            {
                OnClose(this);
                return;
            }

            timer -= DayTimeController.TimeFlowDeltaTime;
        }
    }
}
