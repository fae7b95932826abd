/*
 * Base for world-space selectables. Awake caches the Collider and Selection components and
 * registers the collider with this object in ObjectsMatcher, so the collider can be mapped back to
 * it, and OnDestroy removes that pair. Overrides must call these base methods.
 */
using UnityEngine;

namespace FieldHospital
{
    public abstract class WSUISelectable : MonoBehaviour, ISelectable
    {
        public Selection Selection { get; private set; }
        public abstract void OnSelect();
        public abstract void OnDeselect();
        public abstract void OnHover();
        public abstract void OnDehover();
        public Collider Collider { get; private set; }

        public virtual int SelectionPriority { get { return 10; } }
        public virtual bool AllowSubselection { get { return false; } }
        public virtual bool AllowSelectionOverride { get { return true; } }
        /// <summary>
        /// Not virtual, so every subclass reports false.
        /// </summary>
        public bool AllowGamepadHover { get { return false; } }
        public virtual bool OnlyHover { get { return false; } }

        public virtual void Awake()
        {
            Collider = GetComponent<Collider>();
            Selection = GetComponent<Selection>();
            Base.ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.AddPair(Collider, this);
        }

        public virtual void OnDestroy()
        {
            Base.ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.RemovePair(Collider);
        }
    }
}
