/*
 * Adds a pooled top-bar entry whenever a worker upgrade is issued, keyed by the upgrade string,
 * and keeps the row ordered by remaining upgrade time. Entries leave through the base class once
 * their room stops reporting the upgrade in progress.
 */
using System.Collections.Generic;

namespace FieldHospital
{
    public class HUDUpgradeEntriesParent : HUDTopEntriesParent<HUDUpgradeEntry, string>
    {
        #region Monobehaviour
        private void Awake()
        {
            Events.Gameplay.Workers.OnIssueUpgrade += OnUpgradeStart;
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Events.Gameplay.Workers.OnIssueUpgrade -= OnUpgradeStart;
        }
        #endregion
        private void OnUpgradeStart(string upgrade)
        {
            CreateNewEntry(upgrade);
        }

        protected override void InitializeEntry(HUDUpgradeEntry entry, string entryData)
        {
            entry.FillData(entryData);
        }

        private EntriesComparer _comparer = new EntriesComparer();
        protected override void SortEntries()
        {
            // Sorting first matters, because the base call assigns positions and IsFirst by list
            // index.
            _entries.Sort(_comparer);
            base.SortEntries();
        }

        private class EntriesComparer : IComparer<HUDUpgradeEntry>
        {
            public int Compare(HUDUpgradeEntry x, HUDUpgradeEntry y)
            {
                // Ascending remaining minutes, so 20 goes before 90 and the upgrade finishing
                // soonest is placed first.
                int xTime = x.Room.GetUpgradeRemainingTimeInMinutes(x.Upgrade);
                int yTime = y.Room.GetUpgradeRemainingTimeInMinutes(y.Upgrade);
                if (xTime == yTime) return 0;
                return xTime < yTime ? -1 : 1;
            }
        }
    }
}
