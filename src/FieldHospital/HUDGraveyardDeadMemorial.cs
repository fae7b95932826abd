/*
 * Memorial screen that lists every deceased recorded in the local player's cemetery, with a bio
 * and profile panel for one of them. Refresh rebuilds the scroll list from pooled elements,
 * selects the first one and writes the count. The bio and profile widgets start hidden in Awake
 * and appear only when RefreshBioAndProfile is given a Deceased. Deactivation clears the list but
 * leaves the panel as it was.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Base;
using System.Text;
namespace FieldHospital
{
    public class HUDGraveyardDeadMemorial : HUDView
    {
        [Header("Deceased List")]
        [SerializeField]
        private HUDScrollView scrollView;
        [SerializeField]
        private string elementPool;
        [SerializeField]
        private TMP_Text counter;
        [Header("Bio")]
        [SerializeField]
        private TMP_Text bioName;
        [SerializeField]
        private TMP_Text bioJob;
        [SerializeField]
        private TMP_Text bioJoinedArmy;
        [SerializeField]
        private TMP_Text bioText;
        [Header("Profile")]
        [SerializeField]
        private Image portrait;
        [SerializeField]
        private TMP_Text profileName;
        [SerializeField]
        private TMP_Text profileJob;
        [SerializeField]
        private Image profileJobShadow;
        [SerializeField]
        private TMP_Text profileDateOfBirth;
        [SerializeField]
        private TMP_Text profileTimeOfDeath;
        [SerializeField]
        private TMP_Text profileCauseOfDeath;

        /// <summary>
        /// Capacity 7 fits text of the form 999/999. This builder is reused for every counter
        /// update.
        /// </summary>
        private StringBuilder _counterBuilder = new StringBuilder("999/999", 7);

        /// <summary>
        /// Always resolves player agent 0's building named cemetery, rather than a building
        /// supplied by a parent view.
        /// </summary>
        public ActorBuilding Graveyard => (Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuilding("cemetery");
        public ActorSideDataGraveyard GraveyardSideData => Graveyard.GetSideData<ActorSideDataGraveyard>();

        public override void Awake()
        {
            base.Awake();
            // Every bio and profile widget stays hidden until a deceased is shown.
            bioName.gameObject.SetActive(false);
            bioJob.gameObject.SetActive(false);
            bioJoinedArmy.gameObject.SetActive(false);
            bioText.gameObject.SetActive(false);
            portrait.gameObject.SetActive(false);
            profileName.gameObject.SetActive(false);
            profileJob.gameObject.SetActive(false);
            profileDateOfBirth.gameObject.SetActive(false);
            profileTimeOfDeath.gameObject.SetActive(false);
            profileCauseOfDeath.gameObject.SetActive(false);
        }
        protected override void OnActivate()
        {
        }
        public override void Refresh()
        {
            base.Refresh();
            RefreshList();
        }
        private void RefreshList()
        {
            // Clearing first keeps repeated refreshes from duplicating rows.
            scrollView.ClearContents();
            foreach (var item in GraveyardSideData.DeceasedList)
            {
                // Elements come from the object pool named by elementPool, which is set in the
                // inspector.
                var element = Base.ObjectPool.GetFromPool(elementPool).GetComponent<HUDGraveyardDeceasedElement>();
                scrollView.AddElement(element, false);
                element.InitializeHUDParent(this);
                element.AssignDeceased(item);
                // ElementsCount is 1 only right after the first element is added, so only the
                // first deceased gets selected.
                if (scrollView.ElementsCount == 1)
                    element.Selectable.Select();
            }
            // Navigation is rebuilt once, after all elements are in place.
            scrollView.RefreshNavigation();
            // The count written is the number of rows; for example, four deceased display 4.
            Base.TextUtility.FillIntToStringBuilder(_counterBuilder, scrollView.ElementsCount);
            counter.SetText(_counterBuilder);
        }
        public void RefreshBioAndProfile(Deceased deceased)
        {
            bioName.gameObject.SetActive(true);
            bioName.SetText(deceased.name);

            bioJob.gameObject.SetActive(true);
            bioJob.SetText(GameData.Lang[deceased.job]);

            bioJoinedArmy.gameObject.SetActive(true);

            bioText.gameObject.SetActive(true);
            bioText.SetText(GameData.Lang[deceased.bio]);

            portrait.gameObject.SetActive(true);
            portrait.sprite = deceased.Face;

            profileName.gameObject.SetActive(true);
            profileName.SetText(deceased.name);

            profileJob.gameObject.SetActive(true);
            profileJob.SetText(GameData.Lang[deceased.job]);

            profileDateOfBirth.gameObject.SetActive(true);
            // Birth uses the Full stamp format and death the Time format.
            RealTimeUtility.FillTimestampIntoTMPText(profileDateOfBirth, deceased.timeOfBirth, RealTimeUtility.StampBuilderType.Full);

            profileTimeOfDeath.gameObject.SetActive(true);
            RealTimeUtility.FillTimestampIntoTMPText(profileTimeOfDeath, deceased.timeOfDeath, RealTimeUtility.StampBuilderType.Time);

            profileCauseOfDeath.gameObject.SetActive(true);
            profileCauseOfDeath.SetText(GameData.Lang[deceased.causeOfDeath]);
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
