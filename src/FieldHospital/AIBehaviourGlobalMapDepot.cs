/*
 * Drives a depot truck, which is the behaviour's first actor, through three parts run in order: a
 * GlobalMapMove order to the target segment, up to 24 in-game hours of production there, then a
 * GlobalMapMove order back to the root segment. OnFire resolves the segment from the first
 * parameter or from stored names, loads the depot's daily yields into depotInfo and posts a HUD
 * quest whose handle is this behaviour. During the work part each hour change adds a 24th of every
 * non-zero daily yield to the truck's inventory. Only the region and segment names are serialized,
 * and the segment object is looked up again on demand.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class AIBehaviourGlobalMapDepot : AIBehaviour,GameEventQuest.IQuestHandle
    {
        /// <summary>
        /// Cached segment; it is null after deserialization until Segment resolves it from
        /// regionName and segmentName.
        /// </summary>
        private GlobalMapRegionSegment segment;

        private string regionName;
        private string segmentName;
        
        /// <summary>
        /// Daily yields of the depot, filled by GlobalMapManager.TryFindDepotIn in OnFire and read
        /// every hour by Part2.
        /// </summary>
        public GlobalMapManager.GlobalMapDepot depotInfo;
        
        public override BehaviourType	Type { get { return BehaviourType.GlobalMapDepot; } }

        ActorVehicle truck
        {
            get
            {
                // Null if the first actor is not a vehicle.
                return actors[0] as ActorVehicle;
            }
        }

        GlobalMapRegionSegment Segment
        {
            get
            {
                if (segment == null)
                {
                    segment = GlobalMapManager.FindSegment(regionName, segmentName);
                }
                return segment;
            }
        }

        
        /// <summary>
        /// Whole-hour estimate by part index: 24 while still travelling out (travel time not
        /// included), 0 once returning, otherwise the work part's hours left, e.g. 24 - 9 = 15
        /// after nine counted hours.
        /// </summary>
        public int GetEstimatedRemainingTime
        {
            get
            {
                if (CurrentPart == 0)
                    return 24;
                if (CurrentPart == 2 )
                    return 0;
                var part = GetPart<Part2_DepotWorkLoop>(1);
                return part.RemainingTime;
            }
        }

        public float RemainingTime
        {
	        get
	        {
		        if (CurrentPart == 0)
		        {
			        // While travelling out, the truck's running GlobalMapMove adds its remaining
			        // travel time to the 24 work hours, e.g. 5 left gives 29; if no such behaviour
			        // is found the estimate is 24.
			        AIBehaviourGlobalMapMove             mapBehaviour = truck.GetCurrentBehaviour<AIBehaviourGlobalMapMove>(true);
			        return mapBehaviour == null ? 24 : 24 + mapBehaviour.RemainingTime;
		        }

		        if (CurrentPart == 2 )
			        return 0;
		        var part = GetPart<Part2_DepotWorkLoop>(1);
		        return part.RemainingTime;
	        }
        }
        
        //		Part 1: get to global map ---------------------
        class Part1_MoveToGlobalMap : Part<AIBehaviourGlobalMapDepot>
        {
	        public override void	Fire()
	        {
		        base.Fire();

		        // While a save load is pending, no new move order is issued here.
		        if (GameSave.LoadPending) return;

		        Behaviour.OrderActor(BehaviourType.GlobalMapMove, Behaviour.truck, null, null, Behaviour.Segment);
	        }
	        public override bool	IsFinished()
	        {
		        // Ends when the truck, after its ordered move, is back under this behaviour.
		        return ActorsBackToBehaviour;
	        }
	        public override void	Update() {}
	        public override void	RareUpdate() {}
        }
        
        //		Part 2: work at the depot ---------------------
        class Part2_DepotWorkLoop : Part<AIBehaviourGlobalMapDepot>
        {
	        public int RemainingTime => 24 - _hoursLasted;
	        
	        int _lastCheckedHour;
	        int _hoursLasted;

	        public override void	Fire()
	        {
		        base.Fire();

		        // Only a truck with a non-zero depot_work param is registered on the segment in
		        // TrucksOnGlobalMap and announced through the production and arrival events.
		        if (Behaviour.truck.GetParam("depot_work") != 0)
		        {
                   Base.MonoSingleton<GlobalMapManager>.Instance.TrucksOnGlobalMap[Behaviour.truck] = Behaviour.Segment;
			        Events.Gameplay.Scouting.OnProductionStart.Invoke(Behaviour.truck);
			        Events.Gameplay.Scouting.OnDepotTruckArrived.Invoke(Behaviour.Segment.ParentRegion.name);
		        }

		        // Hour tracking restarts on every Fire, so the 24-hour count begins when this part
		        // starts.
		        _lastCheckedHour = DayTimeController.Hour;
		        _hoursLasted = 0;
	        }
	        
	        public override bool IsFinished()
	        {
		        // Ends after 24 counted hour changes, or sooner once depot_work, rounded, is no
		        // longer 1; e.g. a value of 0.4 rounds to 0 and ends the part.
		        if (_hoursLasted >= 24) return true;
		        if (Mathf.RoundToInt(Behaviour.truck.GetParam("depot_work")) != 1) return true;
		        return false;
	        }
	        public override void Update() {}
	        
	        public override void	RareUpdate()
	        {
		        // Counts changes of DayTimeController.Hour, not elapsed hours: if the clock moves
		        // several hours between two calls, only one hour is counted and one hourly share
		        // is added.
		        if (_lastCheckedHour == DayTimeController.Hour) return;
		        _lastCheckedHour = DayTimeController.Hour;
		        _hoursLasted++;
		        
		        TryAddToInventory("freight", Behaviour.depotInfo.dailyFreight);
		        TryAddToInventory("food", Behaviour.depotInfo.dailyFood);
		        TryAddToInventory("alcohol", Behaviour.depotInfo.dailyAlcohol);
		        TryAddToInventory("physical_medicine", Behaviour.depotInfo.dailyPhysMed);
		        TryAddToInventory("chemical_medicine", Behaviour.depotInfo.dailyChemMed);
		        TryAddToInventory("psychological_medicine", Behaviour.depotInfo.dailyPsychMed);
	        }

	        private void TryAddToInventory(string resource, int dailyCount)
	        {
		        if (dailyCount == 0)
		        {
			        return;
		        }

		        // Spreads the daily amount over 24 ticks as a fraction, e.g. 12 food a day gives
		        // 0.5 per hour and 12 over a full run; zero amounts are skipped before this point.
		        double countForHour = dailyCount / 24.0;
		        Behaviour.truck.AddItemToInventory(resource,countForHour);
	        }

        }
        
        class Part3_BackFromGlobalMap : Part<AIBehaviourGlobalMapDepot>
        {
	        public override void	Fire()
	        {
		        base.Fire();

		        if (GameSave.LoadPending) return;

		        // Sends the truck back to the root segment; this is also skipped while a load is
		        // pending.
		        Behaviour.OrderActor(BehaviourType.GlobalMapMove, Behaviour.truck, null, null, GlobalMapManager.RootSegment);
	        }
	        public override bool	IsFinished()
	        {
		        return ActorsBackToBehaviour;
	        }
	        public override void	Update() {}
	        public override void	RareUpdate() {}
        }
        public AIBehaviourGlobalMapDepot()
        {
            // The order of AddPart calls sets the CurrentPart indices 0, 1 and 2 that both
            // remaining-time properties test.
            AddPart(new Part1_MoveToGlobalMap());
	        AddPart(new Part2_DepotWorkLoop());
	        AddPart(new Part3_BackFromGlobalMap());
        }

        protected override bool OnFire()
        {
	        // A segment passed as the first parameter replaces any stored one, and its names are
	        // captured for saving; without parameters, Segment falls back to the names restored by
	        // ApplyCustomSerializationData.
	        if (parameters.Count > 0)
	        {
		        segment = parameters[0] as GlobalMapRegionSegment;
		        segmentName = segment.name;
		        regionName = segment.ParentRegion.name;
	        }

	        // When the region has no depot for this segment, OnFire returns false and no quest is
	        // created.
	        if (!GlobalMapManager.TryFindDepotIn(Segment.ParentRegion.name, Segment.name, out depotInfo))
	        {
		        return false;
	        }
	        GameEventQuest.QuestRawData rawData = new GameEventQuest.QuestRawData();
	        
	        // The description joins one resource tag for each yield above zero, in the order
	        // physical, chemical, psychological medicine, food, freight, alcohol; e.g. physical
	        // medicine and food give "<#Resources_MedRed><#Resources_food>".
	        var desc = depotInfo.dailyPhysMed > 0 ? "<#Resources_MedRed>" : "";
	        desc += depotInfo.dailyChemMed > 0 ? "<#Resources_MedGreen>" : "";
	        desc += depotInfo.dailyPsychMed > 0 ? "<#Resources_MedBlue>" : "";
	        desc += depotInfo.dailyFood > 0 ? "<#Resources_food>" : "";
	        desc += depotInfo.dailyFreight > 0 ? "<#Resources_freight>" : "";
	        desc += depotInfo.dailyAlcohol > 0 ? "<#Resources_alcohol>" : "";
			
	        rawData.icon = ScriptableSingleton<IconContainer>.Instance.FindPersonelIcon("scout");
	        rawData.questDataType = GameEventQuest.QuestType.ScoutDepot;
	        rawData.questName = "HUD_DepotIncome";
	        rawData.descriptionLockit = desc;
	        
	        GameEventQuest newQuest = new GameEventQuest();
	        newQuest.Initialize(rawData,this);
	        
	        MonoSingleton<HUDQuestManager>.Instance.AddQuest(newQuest);

	        return true;
        }
        
        protected override void OnDispose() {}

        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
	        base.GetCustomSerializationData(container);
	        // Only the names are stored; Segment rebuilds the reference from them after loading.
	        container["segmentName"] = segmentName;
	        container["regionName"] = regionName;
        }

        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
	        base.ApplyCustomSerializationData(container);
	        // Both keys are required; a container without them throws KeyNotFoundException.
	        segmentName = container["segmentName"];
	        regionName = container["regionName"];
        }
    }
}
