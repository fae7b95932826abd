/*
 * Builds the full list of scouting targets grouped by unlocked map region, and forwards a picked
 * mission to the scouting view. Activation calls AssignData(true), which sets the header and
 * background, clears the list and passes every unlocked region to AssignPOIs. An enabled region is
 * shown when it has at least one current mission, unlocked depot or unlocked looting location.
 * AssignPOIs gives such a region a pooled region header, followed by one pooled element for each
 * of its entries. Deactivation clears everything, and a language change refreshes the descriptions
 * of all listed elements.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDScoutingMissionsView : HUDView
    {
        [SerializeField] private HUDScrollView scrollView;

        [SerializeField] private TextLocalised headerText;
        [SerializeField] private Image         bgImage;
        
        [SerializeField] private Sprite bgSprite;
        [SerializeField] private string elementPool;
        /// <summary>
        /// FormerlySerializedAs lets values stored under the name elementSeparatorPool load into
        /// this field.
        /// </summary>
        [FormerlySerializedAs("elementSeparatorPool")] [SerializeField]
        private string regionsPool;
        
        /// <summary>
        /// Localization key applied to the header each time the list is built.
        /// </summary>
        [SerializeField] private string headerKey = "HUD_PossibleMissions";

        public AIBehaviourScoutingLoop _behaviour;
        
        private string _region;
        
        /// <summary>
        /// Resolved through the scroll view's parent view; it is null when that SubParent is not an
        /// HUDScoutingView.
        /// </summary>
        HUDScoutingView ScoutingView => ScrollView.ParentView.SubParent as HUDScoutingView;
        public HUDScrollView ScrollView => scrollView;

        protected override bool ViewBlockSelection
        {
            get { return false; }
        }
        
        /// <summary>
        /// On first use, takes the "scout_tent" building of player agent 0 and caches its current
        /// behaviour as an AIBehaviourScoutingLoop; the lookup repeats while the cache is null.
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
            
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        protected override void OnActivate()
        {
            AssignData(true);
        }

        protected override void OnDeactivate()
        {
            Clear();
        }

        protected override void OnLanguageRefresh()
        {
            // The cast relies on every entry in Elements being a mission element; region headers
            // are attached with SetParent, not AddElement.
            foreach (HUDScrollElement element in scrollView.Elements)
            {
                ((HUDScrollElementScoutingMission)element).RefreshDesc();
            }
        }


        /// <summary>
        /// Region headers are never added through AddElement. Clear therefore walks the content
        /// transform's children and returns each header to its pool before ClearContents runs.
        /// </summary>
        private void Clear()
        {
            foreach (Transform element in ScrollView.ScrollContents.transform)
            {
                HUDScrollElementScoutingRegion scrollElementScoutingSegment = element.GetComponent<HUDScrollElementScoutingRegion>();
                if (scrollElementScoutingSegment != null)
                {
                    ObjectPool.ReturnToPool(scrollElementScoutingSegment.Poolable);       
                }
            }
            ScrollView.ClearContents(true);
        }

        protected override void OnRefresh()
        {
        }

        public void AssignData(bool on)
        {
            // AssignData(false) leaves the header, background and list exactly as they are.
            if(!on)
                return;
            
            headerText.SetText(headerKey);
            bgImage.sprite = bgSprite;

            Clear();

            IEnumerable<GlobalMapRegion> regions = GlobalMapManager.GetUnlockedRegions();
            AssignPOIs(regions);
        }

        public void AssignPOIs(IEnumerable<GlobalMapRegion> regions)
        {
            int missionCount = 0;

            // The three lists come from the generic pool and are reused for every region; each is
            // passed by ref to the GlobalMapManager query that fills it.
            List<GlobalMapManager.ScoutingQuest>     regionMissions = ObjectPool.GetFromGenericPool<List<GlobalMapManager.ScoutingQuest>>();
            List<GlobalMapManager.GlobalMapDepot>    regionDepots = ObjectPool.GetFromGenericPool<List<GlobalMapManager.GlobalMapDepot>>();
            List<GlobalMapManager.GlobalMapLootingLocation> regionLootingLocations = ObjectPool.GetFromGenericPool<List<GlobalMapManager.GlobalMapLootingLocation>>();
            
            foreach (GlobalMapRegion region in regions)
            {
                // Disabled regions get no header and no entries.
                if(region.CurrentState == GlobalMapRegion.State.Disabled)
                    continue;
                
                GlobalMapManager.GetCurrentMissionsForRegion(ref regionMissions, region.name);
                GlobalMapManager.GetUnlockedDepotsForRegion(ref regionDepots, region.name);
                GlobalMapManager.GetUnlockedLootingLocationsForRegion(ref regionLootingLocations, region.name);
                            
                // A region is shown only when it has at least one entry. For example, 0 missions,
                // 1 depot and 0 looting locations sum to 1, so the region gets a header and one
                // element.
                if(regionMissions.Count + regionDepots.Count + regionLootingLocations.Count==0)
                    continue;
                
                HUDScrollElementScoutingRegion regionElement =
                    ObjectPool.GetFromPool(regionsPool).GetComponent<HUDScrollElementScoutingRegion>();
                
                regionElement.transform.SetParent(scrollView.ScrollContents.transform);
                regionElement.AssignRegion(region);

                foreach (GlobalMapManager.ScoutingQuest regionMission in regionMissions)
                {
                    HUDScrollElementScoutingMission element =
                        ObjectPool.GetFromPool(elementPool).GetComponent<HUDScrollElementScoutingMission>();
                    scrollView.AddElement(element);
                    element.AssignMission(regionMission);
                    element.Activate();
                    missionCount++;
                }
                
                foreach (GlobalMapManager.GlobalMapDepot depot in regionDepots)
                {
                    HUDScrollElementScoutingMission element = ObjectPool.GetFromPool(elementPool).GetComponent<HUDScrollElementScoutingMission>();
                    scrollView.AddElement(element);
                    element.AssignDepot(depot);
                    element.Activate();
                    missionCount++;
                }

                foreach (GlobalMapManager.GlobalMapLootingLocation lootingLocation in regionLootingLocations)
                {
                    HUDScrollElementScoutingMission element = ObjectPool.GetFromPool(elementPool).GetComponent<HUDScrollElementScoutingMission>();
                    scrollView.AddElement(element);
                    element.AssignLootingLocation(lootingLocation);
                    element.Activate();
                    missionCount++;
                }
            }
            
            scrollView.RefreshNavigation();
            scrollView.Select(false);
        }

    

        public void OnMissionSelect(HUDScrollElementScoutingMission element)
        {
            // Missions already active at the tent are ignored. Otherwise the mission, its
            // description and its marker type go to the HUDScoutingView reached through the parent
            // view's SubParent.
            if(Behaviour.IsMissionActive(element.Mission))
                return;
            
            ScoutingView.OnSelect(element.Mission,element.MissionDesc,element.MarkerType);
        }
        
    }
}
