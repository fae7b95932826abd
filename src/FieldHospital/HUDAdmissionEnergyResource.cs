/*
 * Shows one energy marker in one of three states: available, pending or used. The state is held in
 * a private enum, and each setter changes it and immediately swaps the marker sprite to match.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDAdmissionEnergyResource : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private Image marker = null;
        [SerializeField] private Sprite availableSprite = null, pendingSprite = null, usedSprite = null;
        public PoolableObject Poolable { get; private set; }
        /// <summary>
        /// The field defaults to Available, but the sprite is only applied once a setter runs.
        /// </summary>
        private Type type;
        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
        public bool IsAvailable => type == Type.Available;
        public bool IsPending => type == Type.Pending;
        public bool IsUsed => type == Type.Used;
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
        private void RefreshIcon()
        {
            // Any state other than Pending or Used, including the default, gets availableSprite.
            marker.sprite = type switch
            {
                Type.Pending => pendingSprite,
                Type.Used => usedSprite,
                _ => availableSprite,
            };
        }
        private enum Type { Available, Pending, Used }
    }
}
