/*
 * A pooled icon element for one actor trait. Initialize copies the trait's icon into the required
 * Image and remembers the owning view. ToggleDetails forwards hover on/off to that view, and
 * Dispose hands the object back to the pool. Awake caches the Image, so it must have run before
 * Initialize.
 */
namespace FieldHospital
{
    using Base;
    using UnityEngine;
    using UnityEngine.UI;

    [RequireComponent(typeof(Image))]
    public class HUDActorTrait : MonoBehaviour, IAutoPoolable
    {
        private Image image;
        private ActorTrait trait;
        private IActorTraitView parentView;

        #region Properties

        /// <summary>
        /// These properties read the trait stored by Initialize, so they are only usable after
        /// Initialize.
        /// </summary>
        public string Name => trait.NameLocalised;
        public string Description => trait.DescriptionLocalised;
        public Sprite Icon => trait.Icon;
        public ActorTrait Trait => trait;

        #endregion

        private void Awake()
        {
            image = GetComponent<Image>();
        }

        public void Initialize(ActorTrait trait, IActorTraitView parentView)
        {
            this.trait = trait;
            this.parentView = parentView;
            image.sprite = Icon;
        }

        #region Controls

        public void ToggleDetails(bool toggle)
        {
            // Passes this element itself so the view can place its hover panel at this element's
            // world position.
            parentView.OnToggleTraitDetails(this, toggle);
        }

        public void Dispose()
        {
            ObjectPool.ReturnToPool(this);
        }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        public PoolableObject Poolable { get; private set; }

        #endregion
    }
}
