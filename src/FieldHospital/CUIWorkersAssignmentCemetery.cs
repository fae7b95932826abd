/*
 * Reports the cemetery's burial backlog and total dead, both read from the deceased list in the
 * building's graveyard side data.
 */
using UnityEngine;
using Base;
using TMPro;
using System.Collections.Generic;

namespace FieldHospital
{
    public class CUIWorkersAssignmentCemetery : CUIWorkersAssignmentBuilding
    {
        public override string Building => "cemetery";
        [SerializeField]
        private TMP_Text waitingForBurial;
        [SerializeField]
        private TMP_Text deadCounter;

        public override void RefreshDetails()
        {
            List<Deceased> deceasedList = GetBuilding().GetSideData<ActorSideDataGraveyard>().DeceasedList;

            int awaitsBurial = 0;
            foreach (var deceased in deceasedList)
            {
                if (deceased.awaitsBurial)
                {
                    awaitsBurial++;
                }
            }

            SetNumberText(waitingForBurial, awaitsBurial);
            // The dead counter is the whole list length, so it includes those still awaiting
            // burial.
            SetNumberText(deadCounter, deceasedList.Count);
        }
    }
}
