/*
 * Fills a scroll list with the unlocked scouting missions when the view activates, and shows how
 * many were listed. OnActivate empties the list and passes GlobalMapManager's unlocked missions to
 * AssignMissions. For each mission it keeps, AssignMissions takes a pooled element, adds it to the
 * scroll view, binds the mission and activates it. It then rebuilds navigation and writes the
 * count into the localized text through a cached StringBuilder. The tent behaviour used for
 * filtering is read from the parent view.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDScoutingMissionListView : HUDView
    {
        [SerializeField] private HUDScrollView scrollView;
        [SerializeField] private string        elementPool;
        [SerializeField] private TMP_Text      availableMissions;
        static readonly          LocalisedString MissionsAvailable = "SCOUT_missionCount";

        /// <summary>
        /// AssignMissions reads the tent behaviour through this, so the view must sit under an
        /// HUDScoutingTentView before any mission is listed.
        /// </summary>
        HUDScoutingTentView _scoutView => subParent as HUDScoutingTentView;
        public HUDScrollView ScrollView => scrollView;

        private StringBuilder builder;

        protected override void OnActivate()
        {
            scrollView.ClearContents(true);

            IEnumerable<GlobalMapManager.ScoutingQuest> quests = GlobalMapManager.GetUnlockedMissions();
            AssignMissions(quests);
        }

        protected override void OnDeactivate()
        {
        }

        protected override void OnRefresh()
        {
        }

        public void AssignMissions(IEnumerable<GlobalMapManager.ScoutingQuest> missions)
        {
            int missionCount = 0;
            foreach (GlobalMapManager.ScoutingQuest scoutingMission in missions)
            {
                // A mission is left out only when it is both active at the tent and finished; one
                // that is active but unfinished, or finished but inactive, is still listed.
                if (_scoutView.Behaviour.IsMissionActive(scoutingMission.id) && GlobalMapManager.IsMissionFinished(scoutingMission.id))
                    continue;

                HUDScrollElementScoutingMission element =
                    ObjectPool.GetFromPool(elementPool).GetComponent<HUDScrollElementScoutingMission>();
                scrollView.AddElement(element);
                element.AssignMission(scoutingMission);
                element.Activate();
                missionCount++;
            }

            scrollView.RefreshNavigation();

            if (builder == null)
            {
                builder = new StringBuilder(MissionsAvailable);
            }

            // The count goes where the "&c" token sits in the localized string; the token's index
            // and the index after it are passed to the fill helper.
            int indexOfToken = ((string)MissionsAvailable).IndexOf("&c");
            TextUtility.FillIntToStringBuilder(builder, missionCount, indexOfToken, indexOfToken + 1);

            availableMissions.SetText(builder);
        }

        public void OnMissionClick(HUDScrollElementScoutingMission element)
        {
            _scoutView.Behaviour.IsMissionActive(element.Mission);
        }
    }
}
