/*
 * Lists the missions, depots and looting locations of one selected map region in a scroll view.
 * Each OnSegmentSelect event, subscribed from Initialize until OnDestroy, calls AssignData.
 * AssignData stores the region, shows its localized name, clears the list and hands every unlocked
 * mission, depot and looting location to AssignPOIs. AssignPOIs keeps only entries of the stored
 * region and builds one pooled element of the same type for each, then rebuilds navigation and
 * selects the list. Reactivation replays the last region, and deactivation empties the list.
 */
using System.Collections.Generic;
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDScoutingMissionSegmentView : HUDView
    {
        [SerializeField] private HUDScrollView scrollView;
        [SerializeField] private string        elementPool;
        [SerializeField] private TMP_Text      regionName;
        [SerializeField] private TMP_Text      regionInfo;

        /// <summary>
        /// Cache filled lazily by Behaviour; because it is public it can also be set from outside,
        /// and Behaviour then returns that value.
        /// </summary>
        public AIBehaviourScoutingLoop _behaviour;
        
        private string _region;
        
        HUDScoutingView ScoutingView => ScrollView.ParentView.SubParent as HUDScoutingView;
        public HUDScrollView ScrollView => scrollView;

        protected override bool ViewBlockSelection
        {
            get { return false; }
        }
        
        /// <summary>
        /// On first use, looks up the "scout_tent" building of player agent 0 and keeps its current
        /// behaviour if that is an AIBehaviourScoutingLoop; while the cache is still null the
        /// lookup is repeated on every access.
        /// </summary>
        public AIBehaviourScoutingLoop Behaviour
        {
            get
            {
                if (_behaviour == null)
                {
                    ActorBuilding scoutTent =
                        (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindBuilding("scout_tent");
                    _behaviour = scoutTent.CurrentBehaviour as AIBehaviourScoutingLoop;
                }

                return _behaviour;
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            Events.Gameplay.Scouting.OnSegmentSelect += AssignData;
        }
        
        protected override void OnActivate()
        {
            // The check passes for any value other than the empty string, including the null held
            // before any selection; AssignData then shows an empty region name.
            if (_region != "")
            { 
                AssignData(_region, "");
            }
        }

        protected override void OnDeactivate()
        {
            ScrollView.ClearContents(true);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            Events.Gameplay.Scouting.OnSegmentSelect -= AssignData;
        }

        protected override void OnRefresh()
        {
        }

        /// <summary>
        /// The segment argument is not read, so the list depends on the region alone.
        /// </summary>
        public void AssignData(string region,string segment)
        {
            _region              = region;
            // A null or empty region blanks the name instead of being looked up in the language
            // table.
            regionName.text = string.IsNullOrEmpty(_region) ? "" : GameData.Lang[_region];
            regionInfo.text = "";

            scrollView.ClearContents(true);

            IEnumerable<GlobalMapManager.ScoutingQuest>     quests        = GlobalMapManager.GetUnlockedMissions();
            IEnumerable<GlobalMapManager.GlobalMapDepot>    depots        = GlobalMapManager.GetUnlockedDepots();
            IEnumerable<GlobalMapManager.GlobalMapLootingLocation> lootStorage = GlobalMapManager.GetUnlockedLootingLocations();
            AssignPOIs(quests, depots, lootStorage);
        }

        public void AssignPOIs( IEnumerable<GlobalMapManager.ScoutingQuest> missions,IEnumerable<GlobalMapManager.GlobalMapDepot> depots,IEnumerable<GlobalMapManager.GlobalMapLootingLocation> lootingLocations)
        {    
            int missionCount  = 0;

            foreach (GlobalMapManager.ScoutingQuest scoutingMission in missions)
            {
                // A mission is dropped when it is both active and finished, or when it belongs to
                // another region.
                if (Behaviour.IsMissionActive(scoutingMission.id) && GlobalMapManager.IsMissionFinished(scoutingMission.id))
                    continue;
                
                if(scoutingMission.region!=_region)
                    continue;
                
                HUDScrollElementScoutingMission element =
                    ObjectPool.GetFromPool(elementPool).GetComponent<HUDScrollElementScoutingMission>();
                scrollView.AddElement(element);
                element.AssignMission(scoutingMission);
                element.Activate();
                missionCount++;
            }

            foreach (GlobalMapManager.GlobalMapDepot depot in depots)
            {
                // Invalid depots are skipped before the region check, and invalid looting
                // locations are skipped the same way below.
                if(!depot.IsValid)
                    continue;
                
                if(depot.region!=_region)
                    continue;
                
                HUDScrollElementScoutingMission element = ObjectPool.GetFromPool(elementPool).GetComponent<HUDScrollElementScoutingMission>();
                scrollView.AddElement(element);
                element.AssignDepot(depot);
                element.Activate();
                missionCount++;
            }
            
            foreach (GlobalMapManager.GlobalMapLootingLocation lootingLocation in lootingLocations)
            {
                if(!lootingLocation.IsValid)
                    continue;
                
                if(lootingLocation.region!=_region)
                    continue;
                
                HUDScrollElementScoutingMission element = ObjectPool.GetFromPool(elementPool).GetComponent<HUDScrollElementScoutingMission>();
                scrollView.AddElement(element);
                element.AssignLootingLocation(lootingLocation);
                element.Activate();
                missionCount++;
            }

            scrollView.RefreshNavigation();
            scrollView.Select(false);
        }
    }
}
