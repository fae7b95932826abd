/*
 * Generic base that lays out pooled HUD entries in a horizontal row. Subclasses add entries
 * through CreateNewEntry, which takes one from the named pool, parents it here, lets the subclass
 * fill it and then re-sorts. Update returns every entry reporting ReadyToDispose to the pool and
 * re-sorts if any left.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public abstract class HUDTopEntriesParent<TEntry, TContext> : MonoBehaviour where TEntry : HUDTopEntryBase
    {
        [SerializeField] private string entryPool;
        [SerializeField] private float entriesSpacing = 65f;
        [SerializeField] private int visibilityCap = 10;
        protected List<TEntry> _entries = new List<TEntry>();
        protected abstract void InitializeEntry(TEntry entry, TContext entryData);

        protected virtual void OnDestroy()
        {
            _entries.Clear();
        }

        private void Update()
        {
            bool entriesRemoved = false;
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].ReadyToDispose)
                {
                    ObjectPool.ReturnToPool(_entries[i]);
                    // Decrementing i after RemoveAt keeps the entry that shifts into this index
                    // from being skipped.
                    _entries.RemoveAt(i--);
                    entriesRemoved = true;
                }
            }
            if (entriesRemoved) SortEntries();
        }

        protected void CreateNewEntry(TContext entryData)
        {
            TEntry entry = ObjectPool.GetFromPool(entryPool).GetComponent<TEntry>();
            entry.transform.SetParent(this.transform);
            entry.transform.LocalReset();

            InitializeEntry(entry, entryData);
            _entries.Add(entry);

            SortEntries();
        }

        protected virtual void SortEntries()
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                _entries[i].IsFirst = i == 0;
                // Entry i targets x = spacing * i; with the default 65, the third entry sits at
                // 130. Entries from index visibilityCap on are hidden by alpha but still
                // positioned.
                _entries[i].SetTargetPos(Vector2.right*entriesSpacing*i);
                _entries[i].IsVisible = i < visibilityCap;
            }
        }

    }
}
