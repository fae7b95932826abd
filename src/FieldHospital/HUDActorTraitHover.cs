/*
 * A pooled panel that shows a trait's icon, name and description and auto-scrolls the description
 * back and forth. AssignTrait fills the texts, resets the timer and puts the scrollbar at 1.
 * Update then loops through three states: wait waitingTime seconds, sweep to the far end at
 * scrollSpeed per second, wait again, sweep back. Unscaled time keeps the motion going when the
 * game's time scale is slowed or zero.
 */
namespace FieldHospital
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using Base;

    public class HUDActorTraitHover : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private Image traitImage;
        [SerializeField] private TMP_Text traitName;
        [SerializeField] private TMP_Text traitDescription;
        [SerializeField] private Scrollbar scrollbar;
        [SerializeField] private float scrollSpeed;
        [SerializeField] private float waitingTime;

        private float timer;
        private State state;

        #region Properties

        public PoolableObject Poolable { get; private set; }

        #endregion

        private enum State
        {
            waiting,
            moveUp,
            moveDown
        }

        private void Update()
        {
            switch (state)
            {
                case State.waiting:
                    if (timer < waitingTime)
                    {
                        timer += Time.unscaledDeltaTime;
                        break;
                    }

                    // The direction comes from where the bar rests. At 0 or below it scrolls up
                    // toward 1; anywhere else it scrolls down toward 0. So the first sweep after
                    // AssignTrait goes down.
                    if (scrollbar.value <= 0)
                    {
                        state = State.moveUp;
                    }
                    else
                    {
                        state = State.moveDown;
                    }

                    timer = 0;
                    break;

                case State.moveUp:
                    // Example: with scrollSpeed 0.5, a sweep from 0 to 1 takes about two seconds.
                    // The state returns to waiting once the value reaches 1.
                    scrollbar.value = scrollbar.value + scrollSpeed * Time.unscaledDeltaTime;
                    if (scrollbar.value >= 1)
                    {
                        state = State.waiting;
                    }

                    break;

                case State.moveDown:
                    scrollbar.value = scrollbar.value - scrollSpeed * Time.unscaledDeltaTime;
                    if (scrollbar.value <= 0)
                    {
                        state = State.waiting;
                    }

                    break;
            }
        }

        #region Controls

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        public void AssignTrait(ActorTrait trait)
        {
            traitImage.sprite = trait.Icon;
            traitName.text = trait.NameLocalised;
            traitDescription.text = trait.DescriptionLocalised;
            timer = 0;
            scrollbar.value = 1;
        }

        public void Dispose()
        {
            ObjectPool.ReturnToPool(this);
        }

        #endregion
    }
}
