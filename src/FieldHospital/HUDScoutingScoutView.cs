/*
 * Shows the panel for one scout squad on the global map: its state, team size, travel time and
 * carried supplies, plus a scrollable list of places the squad can be sent. A squad arrives
 * through the OnScoutSelect event, which stores it and activates the view. OnActivate then fills
 * every field from that squad and rebuilds the list from pooled HUDScrollElementScoutingMission
 * elements. Those elements call back into OnPOIClick, EnablePath and Assign, which draw the route
 * on the map and send the squad through the scout tent's AIBehaviourScoutingLoop. Minute ticks
 * call Refresh, and OnRefresh updates only the travel time. Deselection, closing the map or a
 * mouse-mode cancel close the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    /// <summary>
    /// A squad must be assigned before the view is activated, because OnActivate reads squad
    /// directly. AssignSquad sets the squad first and then activates, in that order.
    /// </summary>
    public class HUDScoutingScoutView : HUDView
    {
        [Space]
        [SerializeField]
        private Image scoutFace;

        [SerializeField] private TMP_Text scoutName;
        [SerializeField] private TMP_Text scoutsCount;
        [SerializeField] private TMP_Text dogsCount;
        [SerializeField] private TMP_Text physicalMedicineCount;
        [SerializeField] private TMP_Text chemicalMedicineCount;
        [SerializeField] private TMP_Text psychologicalMedicineCount;
        [SerializeField] private TMP_Text foodCount;
        [SerializeField] private TMP_Text freightCount;
        [SerializeField] private TMP_Text alcoholCount;

        [SerializeField] private TMP_Text stateTitleText;
        [SerializeField] private TMP_Text state;
        [SerializeField] private TMP_Text moveTime;
        [SerializeField] private GameObject moveParent;

        [SerializeField] private HUDScrollView scrollView;

        /// <summary>
        /// Pool names passed to ObjectPool.GetFromPool. elementPool supplies the mission and
        /// looting entries, and hospitalPool supplies the single return-to-hospital entry.
        /// </summary>
        [SerializeField] private string elementPool;
        [SerializeField] private string hospitalPool;
        /// <summary>
        /// Parent scouting view. With a gamepad, cancel returns it to its default list instead of
        /// closing this panel.
        /// </summary>
        [SerializeField] private HUDScoutingView scoutingView;

        /// <summary>
        /// Localisation keys for the three state labels chosen by SetScoutStateText.
        /// </summary>
        private const string LockitOrders = "UI_scout_awaiting_orders";
        private const string LockitOnMission = "UI_scout_on_mission";
        private const string LockitMoving = "UI_scout_moving_to";

        /// <summary>
        /// Looked up lazily from the player's scout_tent building and then cached. If the tent's
        /// current behaviour is not an AIBehaviourScoutingLoop, the cast yields null and the lookup
        /// repeats on the next access.
        /// </summary>
        public AIBehaviourScoutingLoop Behaviour
        {
            get
            {
                if (behaviour == null)
                {
                    ActorBuilding scoutTent = ((PlayerGameAgent)PlayersManager.GetPlayerAgent(0))
                        .Actors.FindBuilding("scout_tent");
                    behaviour = scoutTent.CurrentBehaviour as AIBehaviourScoutingLoop;
                }

                return behaviour;
            }
        }

        /// <summary>
        /// Entry whose destination is drawn as a path and used by Assign. It is set by the
        /// first-entry selection in AssignMissions, by OnPOIClick and by gamepad focus in the
        /// element itself. It is cleared on destroy.
        /// </summary>
        [NonSerialized] public HUDScrollElement selectedElement;

        private AIBehaviourScoutingLoop behaviour;
        /// <summary>
        /// Squad currently displayed. It stays null until the first OnScoutSelect event, which is
        /// why OnRefresh checks it.
        /// </summary>
        private ActorHuman squad;
        /// <summary>
        /// Text buffers created once in Initialize with template text.
        /// TextUtility.FillIntToStringBuilder reuses them on every activation and refresh instead
        /// of building new strings.
        /// </summary>
        private StringBuilder builder;
        private StringBuilder timeBuilder;
        private StringBuilder countBuilder;
        private const string SCOUT_TEAM = "UI_scout_team_suffix";
        /// <summary>
        /// Scratch map from inventory key to amount, cleared before each fill in OnActivate.
        /// </summary>
        private Dictionary<string, double> eq;

        public override void Initialize()
        {
            base.Initialize();
            builder = new StringBuilder("999");
            eq = new Dictionary<string, double>();
            timeBuilder = new StringBuilder("21H 37MIN");
            countBuilder = new StringBuilder("0/0");
            // These two subscriptions last for the view's whole lifetime, unlike the
            // per-activation ones, and are removed only in OnDestroy.
            Events.Gameplay.Scouting.OnScoutSelect += AssignSquad;
            Events.Gameplay.Time.OnMinutePass += OnMinutePassed;
        }

        protected override bool ViewBlockSelection => false;

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Events.Gameplay.Scouting.OnScoutSelect -= AssignSquad;
            Events.Gameplay.Time.OnMinutePass -= OnMinutePassed;
            selectedElement = null;
        }

        /// <summary>
        /// Rebuilds the whole panel from the current squad each time the view activates. Assign
        /// relies on this: it deactivates and reactivates the view after sending a squad.
        /// </summary>
        protected override void OnActivate()
        {
            SetScoutStateText(squad, stateTitleText, this.state);

            scoutFace.sprite = squad.Face;
            string team = GameData.Lang[SCOUT_TEAM];
            team = team.Replace("{0}", squad.ToStringShort());
            scoutName.SetText(team, true);
            // Recomputes the layout of the name's parent right away, so the container fits the new
            // name text in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(scoutName.transform.parent as RectTransform);

            // GetParam values are truncated to int, so a stored 2.9 shows as 2.
            int scoutCount = (int) squad.GetParam("ScoutsCount");
            int dogCount = (int) squad.GetParam("DogsCount");
            ActorBuilding scoutTent =
                ((PlayerGameAgent) PlayersManager.GetPlayerAgent(0)).Actors.FindBuilding("scout_tent");
            // Maximum team size is the configured base plus the tent room's scout_team_size
            // modifier, rounded to an integer. For example, base 4 and modifier 1.6 give 4 + 2 =
            // 6.
            int maxScoutCount = GameData.Etc.scouting.max_scout_count_int +
                                Mathf.RoundToInt(scoutTent.GetRoom(0).GetParamMod("scout_team_size"));
            int maxDogCount = GameData.Etc.scouting.base_dog_count_int;

            // countBuilder is shared by the scout and dog counts. The scout text must therefore be
            // set before the builder is refilled for dogs.
            TextUtility.FillIntToStringBuilder(countBuilder, scoutCount, 0, 0);
            TextUtility.FillIntToStringBuilder(countBuilder, maxScoutCount, 2, 2);

            scoutsCount.SetText(countBuilder);

            TextUtility.FillIntToStringBuilder(countBuilder, dogCount, 0, 0);
            TextUtility.FillIntToStringBuilder(countBuilder, maxDogCount, 2, 2);
            
            dogsCount.SetText(countBuilder);

            GetMissionTime();

            eq.Clear();
            squad.GetInventory(eq);

            // Every supply field is reset to 0 first, so any item missing from the inventory map
            // still shows 0. Keys not matched by the switch below are ignored.
            physicalMedicineCount.SetText("0");
            chemicalMedicineCount.SetText("0");
            psychologicalMedicineCount.SetText("0");
            foodCount.SetText("0");
            freightCount.SetText("0");
            alcoholCount.SetText("0");

            foreach (var it in eq)
            {
                // Amounts are truncated to int before display, so 3.7 shows as 3.
                int value = (int) it.Value;

                TextUtility.FillIntToStringBuilder(builder, value, 0, 2);

                switch (it.Key)
                {
                    case "physical_medicine":
                        physicalMedicineCount.SetText(builder);
                        break;
                    case "chemical_medicine":
                        chemicalMedicineCount.SetText(builder);
                        break;
                    case "psychological_medicine":
                        psychologicalMedicineCount.SetText(builder);
                        break;
                    case "food":
                        foodCount.SetText(builder);
                        break;
                    case "freight":
                        freightCount.SetText(builder);
                        break;
                    case "alcohol":
                        alcoholCount.SetText(builder);
                        break;
                }
            }

            // Empties the previous list before AssignMissions fills it again with freshly pooled
            // elements.
            scrollView.ClearContents(true);

            IEnumerable<GlobalMapManager.ScoutingQuest> quests = GlobalMapManager.GetUnlockedMissions();
            IEnumerable<GlobalMapManager.GlobalMapLootingLocation>
                lootingLocations = GlobalMapManager.GetUnlockedLootingLocations();

            AssignMissions(quests, lootingLocations);

            // Removing each handler before adding it keeps exactly one subscription, however many
            // times the view is activated. OnDeactivate removes them again.
            Events.Player.Selection.OnDeselect -= OnDeselect;
            Events.Player.Selection.OnDeselect += OnDeselect;
            Events.Gameplay.Map.OnGlobalMapToggle -= OnGlobalMapToggle;
            Events.Gameplay.Map.OnGlobalMapToggle += OnGlobalMapToggle;
        }

        /// <summary>
        /// Takes the squad and the labels as arguments and picks one of three states in priority
        /// order: on a mission, moving to another segment, or awaiting orders. With onlyState the
        /// title label is left alone, and the state line holds both the label and the target,
        /// joined by a space.
        /// </summary>
        public static void SetScoutStateText(ActorHuman squad, TMP_Text stateTitleText, TMP_Text state,
            bool onlyState = false)
        {
            ActorSideDataScout sideData = squad.GetSideData<ActorSideDataScout>();
            string missionID = sideData.CurrentMission;
            // A non-empty mission id takes priority over any movement target.
            if (!string.IsNullOrEmpty(missionID))
            {
                GlobalMapManager.ScoutingQuest mission = GlobalMapManager.GetMissionDetails(missionID);
                if (!onlyState)
                {
                    stateTitleText.gameObject.SetActive(true);
                    stateTitleText.text = GameData.Lang[LockitOnMission];
                    state.text = GameData.Lang[mission.locKey];
                }
                else
                {
                    state.text = GameData.Lang[LockitOnMission] + " " + GameData.Lang[mission.locKey];
                }

                return;
            }

            // A target equal to the current segment counts as arrived, so it falls through to
            // awaiting orders.
            if (sideData.TargetSegment != null &&
                sideData.TargetSegment != sideData.CurrentSegment)
            {
                if (!onlyState)
                {
                    stateTitleText.gameObject.SetActive(true);
                    stateTitleText.text = GameData.Lang[LockitMoving];
                    state.text = GameData.Lang[sideData.TargetSegment.ParentRegion.name];
                }
                else
                {
                    state.text = GameData.Lang[LockitMoving] + " " +
                                 GameData.Lang[sideData.TargetSegment.ParentRegion.name];
                }

                return;
            }

            // An idle squad hides the title and shows only the awaiting-orders text.
            if (!onlyState)
            {
                stateTitleText.gameObject.SetActive(false);
            }

            state.text = GameData.Lang[LockitOrders];
        }

        /// <summary>
        /// Time comes from the squad's AIBehaviourScout if it has one, otherwise from
        /// AIBehaviourScoutingLocation. It is split as minutes, so 135 gives hour 2 and min 15.
        /// With neither behaviour, or zero time left, the travel-time row is hidden.
        /// </summary>
        private void GetMissionTime()
        {
            int time = 0;

            AIBehaviourScout momentumBehaviour = squad.GetCurrentBehaviour<AIBehaviourScout>(true);
            AIBehaviourScoutingLocation movementBehaviour = squad.GetCurrentBehaviour<AIBehaviourScoutingLocation>(true);
            if (momentumBehaviour != null)
            {
                time = momentumBehaviour.TimeRemaining;
            }
            else if (movementBehaviour != null)
            {
                time = movementBehaviour.TimeRemaining;
            }

            if (time == 0)
            {
                moveParent.SetActive(false);
                return;
            }

            moveParent.SetActive(true);
            int hour = time / 60;
            int min = time % 60;

            // Hours and minutes are written into fixed positions of the reused timeBuilder.
            TextUtility.FillIntToStringBuilder(timeBuilder, hour, 0, 1);
            TextUtility.FillIntToStringBuilder(timeBuilder, min, 4, 5);
            moveTime.SetText(timeBuilder);
        }

        /// <summary>
        /// Builds the destination list in this order: an optional return-to-hospital entry, then
        /// unlocked missions, then unlocked looting locations. Missions and locations in a disabled
        /// region are skipped, and the first entry is selected at the end.
        /// </summary>
        private void AssignMissions(IEnumerable<GlobalMapManager.ScoutingQuest> missions,
            IEnumerable<GlobalMapManager.GlobalMapLootingLocation> lootingLocations)
        {
            ActorSideDataScout sideData = squad.GetSideData<ActorSideDataScout>();
            // The hospital entry is offered only when the squad's orders are cancellable, the
            // squad has a current or target segment, and its target is not already the root
            // segment.
            if (!sideData.Uncancellable)
            {
                if (sideData.TargetSegment != null || sideData.CurrentSegment != null)
                {
                    if (sideData.TargetSegment != GlobalMapManager.RootSegment)
                    {
                        HUDScrollElementScoutingMission element = ObjectPool.GetFromPool(hospitalPool)
                            .GetComponent<HUDScrollElementScoutingMission>();
                        scrollView.AddElement(element, false);

                        // The hospital is described as a looting location that holds the root
                        // segment's region and segment names. The element therefore stores them
                        // like any other location, and EnablePath and Assign resolve them through
                        // FindSegment.
                        GlobalMapManager.GlobalMapLootingLocation hospital =
                            new GlobalMapManager.GlobalMapLootingLocation()
                            {
                                region = GlobalMapManager.RootSegment.ParentRegion.name,
                                segment = GlobalMapManager.RootSegment.name
                            };
                        element.AssignHospital(hospital);

                        element.Activate();
                    }
                }
            }

            foreach (var mission in missions)
            {
                // A mission is left out only when it is both active in the scouting loop and
                // finished. Every other unlocked mission in an enabled region is listed.
                if (!Behaviour.IsMissionActive(mission.id) || !GlobalMapManager.IsMissionFinished(mission.id))
                {
                    if (GlobalMapManager.FindRegion(mission.region).CurrentState != GlobalMapRegion.State.Disabled)
                    {
                        HUDScrollElementScoutingMission element = ObjectPool.GetFromPool(elementPool)
                            .GetComponent<HUDScrollElementScoutingMission>();
                        scrollView.AddElement(element, false);

                        element.AssignMission(mission);

                        element.Activate();
                    }
                }
            }

            foreach (GlobalMapManager.GlobalMapLootingLocation location in lootingLocations)
            {
                if (GlobalMapManager.FindRegion(location.region).CurrentState != GlobalMapRegion.State.Disabled)
                {
                    HUDScrollElementScoutingMission element = ObjectPool.GetFromPool(elementPool)
                        .GetComponent<HUDScrollElementScoutingMission>();
                    scrollView.AddElement(element, false);

                    element.AssignLootingLocation(location);

                    element.Activate();
                }
            }

            // Navigation is rebuilt once, after every element has been added.
            scrollView.RefreshNavigation();

            // With at least one entry, the first one is force-selected and receives
            // OnSelect(false). With a gamepad, this also makes it the selected element and draws
            // its path.
            if (scrollView.Elements.Any())
            {
                scrollView.ForceSelectedElement(0);
                selectedElement = scrollView.Current;
                selectedElement.OnSelect(false);
            }
        }

        /// <summary>
        /// A mouse click collapses every other mission entry and redraws the path to this entry;
        /// with a gamepad the path was already drawn when the entry gained focus. The final
        /// element.OnSelect() either marks the entry selected (mouse) or sends the squad through
        /// Assign (gamepad).
        /// </summary>
        public void OnPOIClick(HUDScrollElementScoutingMission element)
        {
            selectedElement = element;
            if (!PlayerAgentBase.GamepadInUse)
            {
                foreach (HUDScrollElement scrollElement in scrollView.Elements)
                {
                    if (scrollElement != element)
                    {
                        if (scrollElement is HUDScrollElementScoutingMission elementWithSide)
                            elementWithSide.OnDeselect();
                    }
                }

                MonoSingleton<GlobalMapManager>.Instance.HidePaths();
                EnablePath();
            }

            element.OnSelect();
        }

        /// <summary>
        /// Hides any drawn path, then draws one from the squad's current segment to the selected
        /// entry's segment. Nothing is drawn when the selection is not a mission element. Mission
        /// entries find their segment through the quest details; other entries carry the region
        /// name in Mission and the segment name in MissionDesc.
        /// </summary>
        public void EnablePath()
        {
            MonoSingleton<GlobalMapManager>.Instance.HidePaths();

            ActorSideDataScout sideData = squad.GetSideData<ActorSideDataScout>();

            HUDScrollElementScoutingMission elementWithSide = selectedElement as HUDScrollElementScoutingMission;
            if (elementWithSide == null)
                return;

            GlobalMapRegionSegment targetSegment;
            if (elementWithSide.MarkerType == MarkerType.Mission)
            {
                GlobalMapManager.ScoutingQuest mission = GlobalMapManager.GetMissionDetails(elementWithSide.Mission);
                targetSegment = GlobalMapManager.FindSegment(mission.region, mission.segment);
            }
            else
            {
                targetSegment = GlobalMapManager.FindSegment(elementWithSide.Mission, elementWithSide.MissionDesc);
            }

            MonoSingleton<GlobalMapManager>.Instance.ShowPath(sideData.CurrentSegment, targetSegment);
        }

        /// <summary>
        /// Removes only the per-activation handlers. The scout-select and minute handlers stay, so
        /// a later scout selection can reopen the panel.
        /// </summary>
        protected override void OnDeactivate()
        {
            Events.Player.Selection.OnDeselect -= OnDeselect;
            Events.Gameplay.Map.OnGlobalMapToggle -= OnGlobalMapToggle;
            MonoSingleton<GlobalMapManager>.Instance.HidePaths();
        }

        /// <summary>
        /// Minute ticks can arrive before any scout has been chosen, hence the squad check. Only
        /// the travel time is updated here, not the list or the supplies.
        /// </summary>
        protected override void OnRefresh()
        {
            if (squad == null)
                return;

            GetMissionTime();
        }

        /// <summary>
        /// The squad must be stored before Activate, because OnActivate reads it.
        /// </summary>
        private void AssignSquad(ActorHuman squad)
        {
            this.squad = squad;
            Activate();
        }

        private void OnMinutePassed(int hour, int minute)
        {
            Refresh();
        }

        public void RotateSquad(bool next)
        {
            MonoSingleton<GlobalMapManager>.Instance.RotateSquad(next);
        }

        private void OnDeselect(ISelectable selectable)
        {
            Deactivate();
        }

        private void OnGlobalMapToggle(bool state)
        {
            if (!state)
            {
                Deactivate();
            }
        }

        /// <summary>
        /// base.OnCancel runs for every input phase, but this view reacts only once the action is
        /// performed. A gamepad returns the parent scouting view to its default list; a mouse
        /// closes this panel.
        /// </summary>
        public override void OnCancel(InputAction.CallbackContext context)
        {
            base.OnCancel(context);

            if (!context.performed)
                return;

            if (PlayerAgentBase.GamepadInUse)
            {
                scoutingView.RestoreDefaultView();
            }
            else
            {
                Deactivate();
            }
        }

        /// <summary>
        /// Sends the squad to the selected entry. Missions go through SendToMission by id; every
        /// other marker goes through SendToLocation with the resolved segment and the entry's
        /// MissionAddDesc. Deactivate followed by Activate then rebuilds the state text and
        /// destination list for the new orders.
        /// </summary>
        public void Assign()
        {
            if (selectedElement is HUDScrollElementScoutingMission missionElement)
            {
                if (missionElement.MarkerType == MarkerType.Mission)
                {
                    Behaviour.SendToMission(missionElement.Mission, squad);
                }
                else
                {
                    GlobalMapRegionSegment segment =
                        GlobalMapManager.FindSegment(missionElement.Mission, missionElement.MissionDesc);
                    Behaviour.SendToLocation(missionElement.Mission, segment, squad, missionElement.MissionAddDesc);
                }

                Deactivate();
                Activate();
            }
        }
    }
}
