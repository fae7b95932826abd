/*
 * Records screen that lists every deceased from the local player's cemetery side data, with one
 * profile panel for the selected record. Rows are HUDGraveyardDeceasedElement instances, which
 * call RefreshProfile with isSelection true when selected. The view remembers that record and its
 * status key, so a later Refresh, which rebuilds the whole list, can redraw the same profile
 * without counting it as a new selection. Activation forgets the remembered selection.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Base;
using System.Text;
namespace FieldHospital
{
    public class HUDGraveyardRecordsView : HUDView
    {
        [Header("Deceased List")]
        [SerializeField]
        private HUDScrollView scrollView;
        [SerializeField]
        private string elementPool;
        [SerializeField]
        private RectTransform counterRect;
        [SerializeField]
        private TMP_Text counter;

        [SerializeField]
        private GameObject profile;
        [SerializeField]
        private Image portrait;
        [SerializeField]
        private TMP_Text nameText;
        [SerializeField]
        private TMP_Text job;
        [SerializeField]
        private TMP_Text dateOfBirth;
        [SerializeField]
        private TMP_Text timeOfDeath;
        [SerializeField]
        private TMP_Text causeOfDeath;
        [SerializeField]
        private TMP_Text status;

        /// <summary>
        /// Capacity 3 fits counts up to 999. This builder is reused for each counter update.
        /// </summary>
        private StringBuilder _counterBuilder = new StringBuilder("999", 3);

        /// <summary>
        /// Reset in OnActivate so a reopened view does not redraw an old record.
        /// </summary>
        private bool hasLastSelected = false;
        private Deceased lastDeceased;
        private string lastStatusLockit;

        public ActorBuilding Graveyard => (Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuilding("cemetery");
        public ActorSideDataGraveyard GraveyardSideData => Graveyard.GetSideData<ActorSideDataGraveyard>();

        public override void Awake()
        {
            base.Awake();
            // The profile stays hidden until a row is selected.
            profile.SetActive(false);
        }
        protected override void OnActivate()
        {
            hasLastSelected = false;
        }
        public override void Refresh()
        {
            base.Refresh();
            RefreshList();
            if (hasLastSelected)
                RefreshProfile(lastDeceased, lastStatusLockit, false);
        }
        private void RefreshList()
        {
            // Clearing first keeps repeated refreshes from duplicating rows.
            scrollView.ClearContents();
            foreach (var item in GraveyardSideData.DeceasedList)
            {
                var element = Base.ObjectPool.GetFromPool(elementPool).GetComponent<HUDGraveyardDeceasedElement>();
                scrollView.AddElement(element, false);
                element.InitializeHUDParent(this);
                element.AssignDeceased(item);
                // Only the first element added is selected.
                if (scrollView.ElementsCount == 1)
                    element.Selectable.Select();
            }
            scrollView.RefreshNavigation();
            Base.TextUtility.FillIntToStringBuilder(_counterBuilder, scrollView.ElementsCount);
            counter.SetText(_counterBuilder);
            // Forces an immediate layout rebuild so counterRect resizes to the new counter text
            // this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(counterRect);
        }
        public void RefreshProfile(Deceased deceased, string statusLockit, bool isSelection)
        {
            // Calls from Refresh pass false, so they redraw without replacing the remembered
            // selection.
            if (isSelection)
            {
                hasLastSelected = true;
                lastDeceased = deceased;
                lastStatusLockit = statusLockit;
            }

            profile.SetActive(true);
            portrait.sprite = deceased.Face;

            nameText.SetText(deceased.name);

            // Enemy soldiers are labelled with the plain soldier text.
            var job = deceased.job == "enemy_soldier" ? GameData.Lang["soldier"] : GameData.Lang[deceased.job];
            this.job.SetText(job);

            // Birth uses the Full stamp format and death the Time format.
            RealTimeUtility.FillTimestampIntoTMPText(dateOfBirth, deceased.timeOfBirth, RealTimeUtility.StampBuilderType.Full);
            RealTimeUtility.FillTimestampIntoTMPText(timeOfDeath, deceased.timeOfDeath, RealTimeUtility.StampBuilderType.Time);
            causeOfDeath.SetText(GameData.Lang[deceased.causeOfDeath]);

            status.SetText(GameData.Lang[statusLockit]);
        }
        protected override void OnDeactivate()
        {
            scrollView.ClearContents();
        }
        protected override void OnRefresh()
        {
        }
    }
}
