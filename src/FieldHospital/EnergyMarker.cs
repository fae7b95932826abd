/*
 * Shows one energy slot as a mesh marker whose texture follows one of three states. Each public
 * setter stores the new state and then calls RefreshIcon, so the stored state and the visible icon
 * always change together.
 */
using UnityEngine;

namespace FieldHospital
{
    public class EnergyMarker : MonoBehaviour
    {
        [SerializeField] private MeshRenderer marker;
        
        [SerializeField]
        private Sprite availableSprite,
                       pendingSprite,
                       usedSprite;

        public enum Type
        {
            Available,
            Pending,
            Used
        }

        private Type type;
        
        public bool IsAvailable => type == Type.Available;
        public bool IsPending   => type == Type.Pending;
        public bool IsUsed      => type == Type.Used;

        public void SetAvailable()
        {
            type = Type.Available;
            RefreshIcon();
        }
        public void SetPending()
        {
            type = Type.Pending;
            RefreshIcon();
        }
        public void SetUsed()
        {
            type = Type.Used;
            RefreshIcon();
        }
        
        /// <summary>
        /// Any state without its own arm, which here is only Available, falls through to the
        /// available sprite. The texture goes onto the material that Renderer.material returns,
        /// which in Unity is this renderer's own instance.
        /// </summary>
        private void RefreshIcon()
        {
            Material icon = marker.material;

            icon.mainTexture = type switch
            {
                Type.Pending => pendingSprite.texture,
                Type.Used    => usedSprite.texture,
                _            => availableSprite.texture
            };
        }
    }
}
