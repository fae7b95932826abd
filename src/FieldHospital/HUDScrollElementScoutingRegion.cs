/*
 * Pooled list entry that shows a map region's name and keeps the PoolableObject handed to it by
 * the pool.
 */
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDScrollElementScoutingRegion : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private TextLocalised titleText;

        public void AssignRegion(GlobalMapRegion region)
        {
            titleText.SetText(region.name);
        }

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
    }
}
