/*
 * Pooled UI element that shows one personnel-state sprite plus an optional collapsed overlay. The
 * pool hands over its PoolableObject through AssignPoolable, and Initialize sets the sprite and
 * overlay each time the element is reused.
 */
using Base;

using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDIconPersonelState : MonoBehaviour, IAutoPoolable
    {
        [SerializeField]
        private Image image;
        [SerializeField]
        private Image collapsedImage;

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
        /// <summary>
        /// Sets the overlay's visibility on every call, so a reused element does not keep the
        /// collapsed state from its last use.
        /// </summary>
        public void Initialize(Sprite sprite, bool isCollapsed)
        {
            image.sprite = sprite;
            collapsedImage.gameObject.SetActive(isCollapsed);
        }
    }
}
