/*
 * Child panel for a graveyard that reads the parent panel's Building and its graveyard side data.
 * Every frame it updates the funeral progress bar, and about once a second it recounts the
 * deceased into waiting, buried and total figures. The memorial button is shown, and OnAction
 * opens the memorial view, only when the player's MemorialUnlocked metadata exceeds 0.5.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using System.Text;
using System.Collections.Generic;

namespace FieldHospital
{
    public class HUDBuildingGraveyardView : HUDView
    {
        private readonly StringBuilder counterBuilder = new StringBuilder("999");
        private readonly StringBuilder progressBuilder = new StringBuilder("100%");

        [SerializeField]
        private TMP_Text waitingForBurial = default;
        [SerializeField]
        private TMP_Text burriedCounter = default;
        [SerializeField]
        private TMP_Text deadCounter = default;
        [SerializeField]
        private TMP_Text progressText = default;
        [SerializeField]
        private Slider progressSlider = default;
        [SerializeField]
        private GameObject noBurialParent = default;

        [SerializeField]
        private HUDButton memorialButton = default;
        [SerializeField]
        private HUDMemorialView memorialView = default;

        private float rareUpdateTimer;

        /// <summary>
        /// SubParent must be an HUDBuildingCommonView with Building set; otherwise the cast yields
        /// null and reading Building throws.
        /// </summary>
        private ActorBuilding Building => (SubParent as HUDBuildingCommonView).Building;

        protected override void Update()
        {
            base.Update();

            UpdateProgress();

            rareUpdateTimer += Time.deltaTime;

            if (rareUpdateTimer < 1.0f)
            {
                return;
            }

            RareUpdate();
        }

        private void RareUpdate()
        {
            // Subtracting one keeps the leftover time so the once-a-second recount does not drift.
            rareUpdateTimer--;

            OnRefresh();
        }

        protected override void OnActivate() { }

        /// <summary>
        /// An entry counted as buried is not also counted as waiting, even if both flags are set,
        /// and the dead total is the full list count, so it includes entries with neither flag.
        /// </summary>
        protected override void OnRefresh()
        {
            //Calculations
            List<Deceased> deceasedList = Building.GetSideData<ActorSideDataGraveyard>().DeceasedList;

            int burrieWaitingCounter = 0;
            int burriedCounterValue = 0;
            foreach (var i in deceasedList)
            {
                if(i.isBuried == true)
                {
                    burriedCounterValue += 1;
                }
                else if(i.awaitsBurial == true)
                {
                    burrieWaitingCounter += 1;
                }
            }

            //Fill
            Base.TextUtility.FillIntToStringBuilder(counterBuilder, burrieWaitingCounter, 0, 2, false);
            waitingForBurial.SetText(counterBuilder);

            Base.TextUtility.FillIntToStringBuilder(counterBuilder, deceasedList.Count, 0, 2, false);
            deadCounter.SetText(counterBuilder);

            Base.TextUtility.FillIntToStringBuilder(counterBuilder, burriedCounterValue, 0, 2, false);
            burriedCounter.SetText(counterBuilder);

            UpdateProgress();
        }

        private void UpdateProgress()
        {
            // Returns without touching the UI when the current behaviour is not the graveyard
            // loop.
            var loopBah = Building.CurrentBehaviour as AIBehaviourGraveyardLoop;
            if (loopBah == null)
            {
                return;
            }

            progressSlider.gameObject.SetActive(loopBah.FuneralHappening);
            noBurialParent.SetActive(!loopBah.FuneralHappening);

            if (loopBah.FuneralHappening == false)
            {
                return;
            }

            // PromileProgress is treated as thousandths: 456 shows 45 in the text and 0.456 on the
            // slider.
            Base.TextUtility.FillIntToStringBuilder(progressBuilder, (int)(loopBah.PromileProgress * 0.1f), 0, 2, false);

            progressText.SetText(progressBuilder);
            progressSlider.value = loopBah.PromileProgress * 0.001f;
        }

        protected override void OnDeactivate() { 
        }

        protected override void PostActivate()
        {
            base.PostActivate();

            var player = Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            // Rechecked on each activation, so the button appears once the metadata passes 0.5.
            memorialButton.gameObject.SetActive(player.Metadata["MemorialUnlocked"] > 0.5f);
        }

        #region INPUT
        public override void OnAction(InputAction.CallbackContext context)
        {
            base.OnAction(context);

            var player = Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            if(player.Metadata["MemorialUnlocked"] > 0.5f)
            {
                OnMemorialButton();
            }
        }

        public void OnMemorialButton()
        {
            memorialView.Activate();
        }

        #endregion

    }
}
