/*
 * Table of graveyard death statistics, where each row pairs a last-24h count with an overall
 * count. All rows start hidden, and a row appears only once its overall count is positive. Refresh
 * does the work only when the side data's UpdateStatistics flag is set, and clears the flag
 * afterwards, so repeated refreshes without new data change nothing.
 */
using UnityEngine;
using TMPro;
using Base;
using System.Text;
namespace FieldHospital
{
    public class HUDGraveyardStatisticsView : HUDView
    {
        [SerializeField]
        private StatisticRow[] statistics;

        private StringBuilder _builder = new StringBuilder("999", 3);

        /// <summary>
        /// Requires SubParent to be a HUDGraveyardSubview, and is re-evaluated on every access.
        /// </summary>
        private ActorSideDataGraveyard Graveyard => (SubParent as HUDGraveyardSubview).Graveyard.GetSideData<ActorSideDataGraveyard>();

        public override void Awake()
        {
            base.Awake();
            foreach (var row in statistics)
            {
                row.row.SetActive(false);
            }
        }
        public override void Refresh()
        {
            base.Refresh();
            if (!Graveyard.UpdateStatistics)
                return;
            RefreshValues();
        }
        private void RefreshValues()
        {
            // The inspector array needs at least ten rows, in the same order as these categories.
            // Index 9 holds the total.
            RefreshRow(statistics[0], Graveyard.DailyStats.diedAwaitingOperation, Graveyard.OverallStats.diedAwaitingOperation);
            RefreshRow(statistics[1], Graveyard.DailyStats.diedAwaitingDecision, Graveyard.OverallStats.diedAwaitingDecision);
            RefreshRow(statistics[2], Graveyard.DailyStats.operationDenied, Graveyard.OverallStats.operationDenied);
            RefreshRow(statistics[3], Graveyard.DailyStats.diedAwaitingTransportation, Graveyard.OverallStats.diedAwaitingTransportation);
            RefreshRow(statistics[4], Graveyard.DailyStats.diedDuringTransport, Graveyard.OverallStats.diedDuringTransport);
            RefreshRow(statistics[5], Graveyard.DailyStats.diedDuringOperation, Graveyard.OverallStats.diedDuringOperation);
            RefreshRow(statistics[6], Graveyard.DailyStats.diedDueToComplications, Graveyard.OverallStats.diedDueToComplications);
            RefreshRow(statistics[7], Graveyard.DailyStats.commitedSuicide, Graveyard.OverallStats.commitedSuicide);
            RefreshRow(statistics[8], Graveyard.DailyStats.other, Graveyard.OverallStats.other);
            RefreshRow(statistics[9], Graveyard.DailyStats.total, Graveyard.OverallStats.total);
            // Cleared after writing, so the next Refresh is skipped until the side data sets the
            // flag again.
            Graveyard.UpdateStatistics = false;
        }
        private void RefreshRow(StatisticRow statisticRow, int last24h, int overall)
        {
            // A category with zero overall deaths leaves its row untouched, so it stays hidden if
            // it was never shown.
            if (overall <= 0)
                return;

            statisticRow.row.SetActive(true);
            // Both cells are filled through the same builder, one after the other.
            TextUtility.FillIntToStringBuilder(_builder, last24h);
            statisticRow.last24h.SetText(_builder);
            TextUtility.FillIntToStringBuilder(_builder, overall);
            statisticRow.overall.SetText(_builder);
        }
        protected override void OnActivate()
        {
        }
        protected override void OnDeactivate()
        {
        }
        protected override void OnRefresh()
        {
        }

        /// <summary>
        /// Serializable so that rows can be set up in the inspector.
        /// </summary>
        [System.Serializable]
        public struct StatisticRow
        {
            public GameObject row;
            public TMP_Text last24h,overall;
        }
    }
}
