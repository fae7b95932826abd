/*
 * Shows the status of one scouting depot on the global map, picked by a region and segment pair,
 * and lets the player send, cancel or fetch a truck there. AssignData looks up the depot and calls
 * Refresh. Refresh writes the depot's daily resource counts, then asks GlobalMapManager where the
 * truck is and sets CurrentDepotState. That setter rewrites the status line, the details line and
 * the three buttons for the chosen state. While the view is active, minute ticks update only the
 * ETA text, and scouting depot events trigger a full Refresh. All numbers are written into
 * reusable StringBuilders that hold localised templates, at the index where each template's
 * placeholder marker was found.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDScoutingDepotView : HUDView
    {
        [SerializeField]
        private TMP_Text headerText;
        [SerializeField]
        private Image bgImage;
        [SerializeField]
        private Sprite bgSprite;
        [SerializeField]
        private TMP_Text truckStateInfo;
        [SerializeField]
        private TMP_Text truckDetailsInfo;
        [SerializeField]
        private Button btnSendTruck;
        [SerializeField]
        private Button btnCancelTruck;
        [SerializeField]
        private Button btnFetchTruck;
        [SerializeField]
        private TMP_Text dailyPhysicalMedicineCount;
        [SerializeField]
        private TMP_Text dailyChemicalMedicineCount;
        [SerializeField]
        private TMP_Text dailyPsychologicalMedicineCount;
        [SerializeField]
        private TMP_Text dailyFoodCount;
        [SerializeField]
        private TMP_Text dailyFreightCount;
        [SerializeField]
        private TMP_Text dailyAlcoholCount;
        [SerializeField]
        private TMP_Text truckPhysicalMedicineCount;
        [SerializeField]
        private TMP_Text truckChemicalMedicineCount;
        [SerializeField]
        private TMP_Text truckPsychologicalMedicineCount;
        [SerializeField]
        private TMP_Text truckFoodCount;
        [SerializeField]
        private TMP_Text truckFreightCount;
        [SerializeField]
        private TMP_Text truckAlcoholCount;
        [SerializeField]
        private RectMask2D dailyResourcesMask;
        /// <summary>
        /// Region and segment keys used for every GlobalMapManager lookup in this view; AssignData
        /// sets them.
        /// </summary>
        private string _region;
        private string _segment;
        /// <summary>
        /// Filled by TryFindDepotIn; its IsValid flag decides whether this view is offered as a
        /// subview.
        /// </summary>
        private GlobalMapManager.GlobalMapDepot _depot;
        /// <summary>
        /// Shared scratch builder for every two-character count; Awake seeds it with three
        /// characters so indices 0 to 2 already exist.
        /// </summary>
        private StringBuilder builder;
        /// <summary>
        /// Copy of the "HUD_Scout_AvailableTrucks" template; the free and total truck counts are
        /// written at the %x and %y markers.
        /// </summary>
        private StringBuilder truckBuilder;
        /// <summary>
        /// Language the truck template was built in; OnActivate rebuilds the template when the
        /// current language differs.
        /// </summary>
        private string _lastLanguage;
        /// <summary>
        /// Indices of %x and %y in the truck template, or -1 if a marker is missing, as IndexOf
        /// returns.
        /// </summary>
        private int _truckBuilderMin;
        private int _truckBuilderMax;

        /// <summary>
        /// Refresh chooses the state from where the truck is: in the depot, returning, on the way,
        /// or none.
        /// </summary>
        public enum DepotState
        {
            Unused,
            TruckSent,
            Working,
            TruckReturning
        }

        protected override bool ViewBlockSelection => false;
        protected override bool AmIAvailableAsSubview => _depot.IsValid;
        private DepotState _currentDepotState;
        /// <summary>
        /// ETA templates and their %h and %m marker indices; RefreshLanguage rebuilds all of them
        /// on every UpdateDepotTimeInfo call.
        /// </summary>
        private StringBuilder _etaBuilder;
        private StringBuilder _etaBuilderShort;
        private int _etaMarkerMin;
        private int _etaMarkerShortMin;
        private int _etaMarkerHour;
        private const int HourID = 0;
        private const int MinID = 4;

        /// <summary>
        /// The setter does all the state-specific UI work. It stores the value only at the end, so
        /// inside the switch the getter still returns the previous state.
        /// </summary>
        public DepotState CurrentDepotState
        {
            get => _currentDepotState;
            set
            {
                // The daily resources mask is on by default; only the Working branch turns it off.
                dailyResourcesMask.enabled = true;
                switch (value)
                {
                    case DepotState.Unused:
                        truckStateInfo.SetText(GameData.Lang["HUD_Scout_DepotUnused"]);
                        // Free trucks are the warehouse's rounded "truck_count" room modifier, or
                        // 1 when no warehouse is found, minus the trucks in use. For example, a
                        // modifier of 3.0 with 1 truck out writes "2" at %x and "3" at %y, each
                        // into a one-character span.
                        ActorBuilding _roomCount = PlayersManager.FindPlayerAgent<PlayerHuman>().Actors.FindBuilding("warehouse");
                        int _possibleTrucks = 1;
                        if (_roomCount) _possibleTrucks = Mathf.RoundToInt(_roomCount.GetParamModOfRoom("truck_count"));
                        int trucksDeployed = GlobalMapManager.CountTrucksInUse();
                        TextUtility.FillIntToStringBuilder(truckBuilder, _possibleTrucks - trucksDeployed, _truckBuilderMin, _truckBuilderMin + 1);
                        TextUtility.FillIntToStringBuilder(truckBuilder, _possibleTrucks, _truckBuilderMax, _truckBuilderMax + 1, true);
                        truckDetailsInfo.SetText(truckBuilder);
                        btnSendTruck.gameObject.SetActive(true);
                        btnCancelTruck.gameObject.SetActive(false);
                        btnFetchTruck.gameObject.SetActive(false);
                        break;
                    case DepotState.TruckSent:
                        truckStateInfo.SetText(GameData.Lang["HUD_Scout_TruckSent"]);
                        btnSendTruck.gameObject.SetActive(false);
                        btnCancelTruck.gameObject.SetActive(true);
                        btnFetchTruck.gameObject.SetActive(false);
                        // Refresh enters this state only after FindTruckOnTheWay has returned a
                        // vehicle for this region and segment.
                        ActorVehicle _truckDepotOnTheWay = GlobalMapManager.FindTruckOnTheWay(_region, _segment);
                        AIBehaviourGlobalMapMove _behaviourTruckDepotOnTheWay = _truckDepotOnTheWay.CurrentBehaviour as AIBehaviourGlobalMapMove;
                        // A truck on a global map move reports its remaining minutes directly. A
                        // truck still on a spline gets an estimate: the movement time from the
                        // root segment to the depot segment, truncated to whole minutes. With any
                        // other behaviour, the details line keeps its earlier text.
                        if (_behaviourTruckDepotOnTheWay != null) UpdateDepotTimeInfo(_behaviourTruckDepotOnTheWay.RemainingTime);
                        else if (_truckDepotOnTheWay.CurrentBehaviour is AIBehaviourMoveBySpline)
                        {
                            GlobalMapRegionSegment _depotSegment = GlobalMapManager.FindSegment(_region, _segment);
                            float _time = GlobalMapManager.CalculateMovementTimeTo(GlobalMapManager.RootSegment, _depotSegment);
                            UpdateDepotTimeInfo((int)_time);
                        }
                        break;
                    case DepotState.Working:
                        dailyResourcesMask.enabled = false;
                        btnSendTruck.gameObject.SetActive(false);
                        truckStateInfo.SetText(GameData.Lang["HUD_Scout_DepotInUse"]);
                        ActorVehicle _truckDepotWorking = GlobalMapManager.FindVehicleInDepot(_region, _segment);
                        Dictionary<string, double> _resourcesInTruckDU = ObjectPool.GetFromGenericPool<Dictionary<string, double>>();
                        // The ETA is written only when the truck's behaviour is a global map move.
                        if (_truckDepotWorking)
                        {
                            AIBehaviourGlobalMapMove _behaviourTruckDepotWorking = _truckDepotWorking.CurrentBehaviour as AIBehaviourGlobalMapMove;
                            if (_behaviourTruckDepotWorking != null) UpdateDepotTimeInfo(_behaviourTruckDepotWorking.RemainingTime);
                        }
                        // A "depot_work" value of 2 shows the returning text and hides cancel and
                        // fetch. Any other value clears the details line, which also erases any
                        // ETA written just above, and shows both buttons.
                        if (_truckDepotWorking && (int)_truckDepotWorking.GetParam("depot_work") == 2)
                        {
                            truckStateInfo.SetText(GameData.Lang["HUD_Scout_TruckReturning"]);
                            btnCancelTruck.gameObject.SetActive(false);
                            btnFetchTruck.gameObject.SetActive(false);
                        }
                        else
                        {
                            truckDetailsInfo.SetText("");
                            btnCancelTruck.gameObject.SetActive(true);
                            btnFetchTruck.gameObject.SetActive(true);
                        }

                        // The truck's inventory is copied into a pooled dictionary that is
                        // returned once the loop ends.
                        _truckDepotWorking.GetInventory(_resourcesInTruckDU);
                        // Each known resource key writes its count, two characters wide, into its
                        // label. Unknown keys are skipped. Labels for resources missing from the
                        // inventory keep their previous text.
                        foreach (var _pair in _resourcesInTruckDU)
                        {
                            TextUtility.FillIntToStringBuilder(builder, (int)_pair.Value, 0, 2);
                            switch (_pair.Key)
                            {
                                case "physical_medicine":
                                    truckPhysicalMedicineCount.SetText(builder);
                                    break;
                                case "chemical_medicine":
                                    truckChemicalMedicineCount.SetText(builder);
                                    break;
                                case "psychological_medicine":
                                    truckPsychologicalMedicineCount.SetText(builder);
                                    break;
                                case "food":
                                    truckFoodCount.SetText(builder);
                                    break;
                                case "freight":
                                    truckFreightCount.SetText(builder);
                                    break;
                                case "alcohol":
                                    truckAlcoholCount.SetText(builder);
                                    break;
                            }
                        }

                        ObjectPool.ReturnToGenericPool(_resourcesInTruckDU);
                        break;
                    case DepotState.TruckReturning:
                        ActorVehicle _truckDepotReturning = GlobalMapManager.FindTruckReturning(_region, _segment);
                        truckStateInfo.SetText(GameData.Lang["HUD_Scout_TruckReturning"]);
                        btnSendTruck.gameObject.SetActive(false);
                        btnCancelTruck.gameObject.SetActive(false);
                        btnFetchTruck.gameObject.SetActive(false);
                        // A truck on a global map move shows its ETA. A truck on a spline shows
                        // the "arriving" text instead.
                        AIBehaviourGlobalMapMove _behaviourTruckDepotReturning = _truckDepotReturning.CurrentBehaviour as AIBehaviourGlobalMapMove;
                        if (_behaviourTruckDepotReturning != null) UpdateDepotTimeInfo(_behaviourTruckDepotReturning.RemainingTime);
                        else if (_truckDepotReturning.CurrentBehaviour is AIBehaviourMoveBySpline)
                        {
                            truckDetailsInfo.SetText(GameData.Lang["HUD_Scout_TruckArriving"]);
                        }

                        break;
                }

                _currentDepotState = value;
            }
        }

        /// <summary>
        /// The time is in minutes. For example, 135 gives 2 hours and 15 minutes and uses the long
        /// template, with hours one character wide and minutes two. A value of 45 gives 0 hours and
        /// uses the short template, which has only minutes. The templates are rebuilt first so they
        /// follow the current language.
        /// </summary>
        private void UpdateDepotTimeInfo(int time)
        {
            RefreshLanguage();
            int _hours = time / 60;
            int _minutes = time % 60;
            if (_hours > 0)
            {
                TextUtility.FillIntToStringBuilder(_etaBuilder, _hours, _etaMarkerHour, _etaMarkerHour + 1);
                TextUtility.FillIntToStringBuilder(_etaBuilder, _minutes, _etaMarkerMin, _etaMarkerMin + 2);
                truckDetailsInfo.SetText(_etaBuilder);
            }
            else
            {
                TextUtility.FillIntToStringBuilder(_etaBuilderShort, _minutes, _etaMarkerShortMin, _etaMarkerShortMin + 2);
                truckDetailsInfo.SetText(_etaBuilderShort);
            }
        }

        /// <summary>
        /// The base Awake runs first. Then the count builder and the truck template are prepared
        /// before any Refresh can use them.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            builder = new StringBuilder("999");
            RefreshAvailableTrucksBuilder();
        }

        private void RefreshAvailableTrucksBuilder()
        {
            // The language is recorded together with the template so OnActivate can detect when
            // the text has gone stale.
            _lastLanguage = GameData.CurrentLanguage;
            string _langData = GameData.Lang["HUD_Scout_AvailableTrucks"];
            truckBuilder = new StringBuilder(_langData);
            _truckBuilderMin = _langData.IndexOf("%x");
            _truckBuilderMax = _langData.IndexOf("%y");
        }

        /// <summary>
        /// Each subscription made here is removed in OnDeactivate, so events reach this view only
        /// while it is active.
        /// </summary>
        protected override void OnActivate()
        {
            Events.Gameplay.Time.OnMinutePass += OnMinutePassed;
            Events.Gameplay.Scouting.OnDepotSendTruck += OnSendToDepot;
            Events.Gameplay.Scouting.OnDepotCancelTruck += OnCancelDepot;
            Events.Gameplay.Scouting.OnDepotFetchTruck += OnFetchDepot;
            Events.Gameplay.Scouting.OnDepotTruckArrived += OnArrivedDepot;
            Events.Gameplay.Scouting.OnDepotTruckReturned += OnReturnedDepot;

            if (_lastLanguage != GameData.CurrentLanguage) RefreshAvailableTrucksBuilder();
        }

        /// <summary>
        /// Like the four handlers below it, this ignores the event's arguments and refreshes
        /// whichever depot the view currently shows.
        /// </summary>
        private void OnSendToDepot(string region, string segment)
        {
            Refresh();
        }

        private void OnCancelDepot(string region, string segment)
        {
            Refresh();
        }

        private void OnFetchDepot(string region, string segment)
        {
            Refresh();
        }

        private void OnArrivedDepot(string segment)
        {
            Refresh();
        }

        private void OnReturnedDepot(string segment, ActorVehicle vehicle)
        {
            Refresh();
        }

        protected override void OnDeactivate()
        {
            Events.Gameplay.Time.OnMinutePass -= OnMinutePassed;
            Events.Gameplay.Scouting.OnDepotSendTruck -= OnSendToDepot;
            Events.Gameplay.Scouting.OnDepotCancelTruck -= OnCancelDepot;
            Events.Gameplay.Scouting.OnDepotFetchTruck -= OnFetchDepot;
            Events.Gameplay.Scouting.OnDepotTruckArrived -= OnArrivedDepot;
            Events.Gameplay.Scouting.OnDepotTruckReturned -= OnReturnedDepot;
        }

        /// <summary>
        /// Uses the state from the last Refresh and only updates the ETA text; it never changes the
        /// state. The Unused state has no case and does nothing. Each case exits quietly if the
        /// truck is gone or is not on a global map move.
        /// </summary>
        private void OnMinutePassed(int min, int hour)
        {
            switch (CurrentDepotState)
            {
                case DepotState.TruckSent:
                    ActorVehicle _truckDepotOnTheWay = GlobalMapManager.FindTruckOnTheWay(_region, _segment);
                    if (_truckDepotOnTheWay)
                    {
                        AIBehaviourGlobalMapMove _behaviourTruckDepotOnTheWay = _truckDepotOnTheWay.CurrentBehaviour as AIBehaviourGlobalMapMove;
                        if (_behaviourTruckDepotOnTheWay != null)
                        {
                            UpdateDepotTimeInfo(_behaviourTruckDepotOnTheWay.RemainingTime);
                            return;
                        }
                    }

                    break;
                case DepotState.Working:
                    ActorVehicle _truckDepotWorking = GlobalMapManager.FindVehicleInDepot(_region, _segment);
                    if (_truckDepotWorking)
                    {
                        AIBehaviourGlobalMapMove _behaviourTruckDepotWorking = _truckDepotWorking.CurrentBehaviour as AIBehaviourGlobalMapMove;
                        if (_behaviourTruckDepotWorking != null)
                        {
                            UpdateDepotTimeInfo(_behaviourTruckDepotWorking.RemainingTime);
                            return;
                        }
                    }

                    break;
                case DepotState.TruckReturning:
                    ActorVehicle _truckDepotReturning = GlobalMapManager.FindTruckReturning(_region, _segment);
                    if (_truckDepotReturning)
                    {
                        AIBehaviourGlobalMapMove _behaviourTruckDepotReturning = _truckDepotReturning.CurrentBehaviour as AIBehaviourGlobalMapMove;
                        if (_behaviourTruckDepotReturning != null)
                        {
                            UpdateDepotTimeInfo(_behaviourTruckDepotReturning.RemainingTime);
                        }
                    }

                    break;
            }
        }

        protected override void OnRefresh()
        {
        }

        /// <summary>
        /// Marker indices come from the template strings, so a template without %h or %m gives -1.
        /// The short builder's capacity is taken from the long template's length.
        /// </summary>
        private void RefreshLanguage()
        {
            string _langData = GameData.Lang["ETA_Long"];
            string _langDataShort = GameData.Lang["ETA_Short"];
            _etaBuilder = new StringBuilder(_langData, _langData.Length);
            _etaBuilderShort = new StringBuilder(_langDataShort, _langData.Length);
            _etaMarkerHour = _langData.IndexOf("%h");
            _etaMarkerMin = _langData.IndexOf("%m");
            _etaMarkerShortMin = _langDataShort.IndexOf("%m");
        }

        /// <summary>
        /// The keys are stored before the lookup. If no valid depot exists, the method returns
        /// before the header, background and Refresh are touched.
        /// </summary>
        public void AssignData(string region, string segment)
        {
            _region = region;
            _segment = segment;

            GlobalMapManager.TryFindDepotIn(region, segment, out _depot);
            if (!_depot.IsValid) return;
            headerText.text = GameData.Lang[_depot.name];
            bgImage.sprite = bgSprite;
            Refresh();
        }
        
        /// <summary>
        /// Refresh does not check _depot.IsValid itself. It writes the six daily counts, then sets
        /// the state by priority: a vehicle in the depot wins over one returning, which wins over
        /// one on the way; with none, the state is Unused.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            TextUtility.FillIntToStringBuilder(builder, _depot.dailyFreight, 0, 2);
            dailyFreightCount.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, _depot.dailyFood, 0, 2);
            dailyFoodCount.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, _depot.dailyAlcohol, 0, 2);
            dailyAlcoholCount.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, _depot.dailyPhysMed, 0, 2);
            dailyPhysicalMedicineCount.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, _depot.dailyChemMed, 0, 2);
            dailyChemicalMedicineCount.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, _depot.dailyPsychMed, 0, 2);
            dailyPsychologicalMedicineCount.SetText(builder);

            ActorVehicle _vehicleInDepot = GlobalMapManager.FindVehicleInDepot(_region, _segment);
            ActorVehicle _vehicleReturning = GlobalMapManager.FindTruckReturning(_region, _segment);
            ActorVehicle _vehicleOnTheWay = GlobalMapManager.FindTruckOnTheWay(_region, _segment);
            if (_vehicleInDepot) CurrentDepotState = DepotState.Working;
            else if (_vehicleReturning) CurrentDepotState = DepotState.TruckReturning;
            else if (_vehicleOnTheWay) CurrentDepotState = DepotState.TruckSent;
            else CurrentDepotState = DepotState.Unused;
        }

        /// <summary>
        /// Repeats the capacity calculation from the Unused branch. With 2 possible trucks and 2
        /// already deployed, the method returns without sending anything.
        /// </summary>
        public void OnSendTruck()
        {
            ActorBuilding _roomCount = PlayersManager.FindPlayerAgent<PlayerHuman>().Actors.FindBuilding("warehouse");
            int _possibleTrucks = 1;
            if (_roomCount) _possibleTrucks = Mathf.RoundToInt(_roomCount.GetParamModOfRoom("truck_count"));
            int trucksDeployed = GlobalMapManager.CountTrucksInUse();
            if (_possibleTrucks <= trucksDeployed) return;
            // While this view is active it is subscribed to this event, so its OnSendToDepot
            // handler refreshes the view once here and Refresh runs again on the next line.
            Events.Gameplay.Scouting.OnDepotSendTruck.Invoke(_region, _segment);
            Refresh();
        }

        public void OnCancelTruck()
        {
            Events.Gameplay.Scouting.OnDepotCancelTruck.Invoke(_region, _segment);
            Refresh();
        }

        public void OnFetchTruckResources()
        {
            Events.Gameplay.Scouting.OnDepotFetchTruck.Invoke(_region, _segment);
            Refresh();
        }

        /// <summary>
        /// Action sends a truck, OtherInput1 fetches resources and OtherInput2 cancels. Any other
        /// input type returns false.
        /// </summary>
        public override bool TryInvokeInput(string type, UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (type == INPT_Action) return ActionInput(context);
            if (type == INPT_OtherInput1) return OtherInput1(context);
            return type == INPT_OtherInput2 && OtherInput2(context);
        }

        private bool OtherInput1(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            // Only the performed phase acts. Started or canceled phases return false, so the input
            // is not consumed.
            if (!context.performed) return false;
            OnFetchTruckResources();
            return true;
        }

        private bool OtherInput2(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (!context.performed) return false;
            OnCancelTruck();
            return true;
        }

        public bool ActionInput(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (!context.performed) return false;
            OnSendTruck();
            return true;
        }
    }
}
