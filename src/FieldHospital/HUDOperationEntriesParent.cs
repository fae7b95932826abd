/*
 * Keeps one pooled HUD entry per running operation. Operations with a pending emergency come
 * first, and the rest follow by ascending remaining time. Operation start events create entries
 * through the base class's CreateNewEntry. Emergency and emergency-reaction events only re-sort,
 * because the comparer reads live state from each entry's operation.
 */
using System.Collections.Generic;

namespace FieldHospital
{
    public class HUDOperationEntriesParent : HUDTopEntriesParent<HUDOperationEntry, AIBehaviourOperate>
    {
        #region Monobehaviour
        private void Awake()
        {
            // Subscribed in Awake and removed in OnDestroy, so these handlers keep running while
            // the object is disabled.
            Events.Gameplay.Operation.OnStart += OnOperationStart;
            Events.Gameplay.Operation.OnEmergency += OnEmergency;
            Events.Gameplay.Operation.OnEmergencyReaction += OnEmergencyInput;
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();

            Events.Gameplay.Operation.OnStart -= OnOperationStart;
            Events.Gameplay.Operation.OnEmergency -= OnEmergency;
            Events.Gameplay.Operation.OnEmergencyReaction -= OnEmergencyInput;
        }
        private void OnOperationStart(AIBehaviourOperate operation)
        {
            CreateNewEntry(operation);
        }
        #endregion
        protected override void InitializeEntry(HUDOperationEntry entry, AIBehaviourOperate entryData)
        {
            entry.FillData(entryData);
        }

        private void OnEmergency(AIBehaviourOperate op)
        {
            SortEntries();
        }
        private void OnEmergencyInput(AIBehaviourOperate op, int id)
        {
            SortEntries();
        }

        private EntriesComparer _comparer = new EntriesComparer();
        protected override void SortEntries()
        {
            // Sorting has to come before the base call, which assigns positions, IsFirst and
            // visibility by list index.
            _entries.Sort(_comparer);
            base.SortEntries();
        }

        private class EntriesComparer : IComparer<HUDOperationEntry>
        {
            public int Compare(HUDOperationEntry x, HUDOperationEntry y)
            {
                bool xEmergency = x.Operation.EmergencyPending;
                bool yEmergency = y.Operation.EmergencyPending;

                // Example: x pending and y not gives -1, so x goes first. When both share the same
                // pending state it falls through to remaining time, so 30 against 45 also gives
                // -1.
                if (xEmergency != yEmergency)
                {
                    if (xEmergency)
                        return -1;
                    else
                        return 1;
                }
                int xTime = x.Operation.GetTimeRemaining();
                int yTime = y.Operation.GetTimeRemaining();
                if (xTime == yTime) return 0;
                return xTime < yTime ? -1 : 1;
            }
        }
    }
}
