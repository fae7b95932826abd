/*
 * Tracks how many actors of a job are assigned to a building type, stepping up on assignment and
 * down on removal. At start AutoComplete sets Progress to the current count, capped at
 * ProgressMax. If that already completes the trigger, no events are subscribed and later changes
 * are not tracked. Both handlers share the same building test against the player's default staff
 * building.
 */
using System.Collections.Generic;
using System;
using Base;

namespace FieldHospital
{
    public class GameEventTriggerAssignToBuilding : GameEventTrigger
    {
        private string buildingType;
        private string job;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.AssignToBuilding;

        protected override void InitializeInner(ITriggerSource source)
        {
            buildingType    = source.GetString("building");
            job             = source.GetString("job");

            // Return if conditions are already met
            if(!AutoComplete())
            {
                // Subscribed only when the current count did not already complete the trigger.
                Events.Actors.States.OnAssignToBuilding += OnAssignToBuilding;
                Events.Actors.States.OnRemoveFromBuilding += OnRemoveFromBuilding;
            }
        }

        protected override bool AutoComplete(int count = 1)
        {
            // Example: ProgressMax 2 with 3 matching actors gives a count of 2, so Progress lands
            // exactly on the cap.
            int current = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.CountAllActorsWithJobInBuilding(job, buildingType);

            if(current > ProgressMax)
                current = (int)ProgressMax;

            return base.AutoComplete(current);
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Actors.States.OnAssignToBuilding -= OnAssignToBuilding;
            Events.Actors.States.OnRemoveFromBuilding -= OnRemoveFromBuilding;
        }

        private void OnAssignToBuilding(ActorHuman human, string building)
        {
            // Actor
            if(!human.IsJob(job))
                return;
            
            // Building
            var targetBuilding = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindDefaultStaffBuilding();
            // Both sides are judged against the default staff building. targetTest says whether
            // the configured type fits it, with empty always fitting; test does the same for the
            // event's building. They must agree, and when both fail the two types must still be
            // compatible. With buildingType empty, targetTest is true, so only an empty event
            // building or one the staff building matches counts.
            var targetTest = string.IsNullOrEmpty(buildingType) || targetBuilding.IsType(buildingType);
            var test = string.IsNullOrEmpty(building) || targetBuilding.IsType(building);
            if(targetTest != test)
                return;
            if(!targetTest && !ActorBuilding.IsTypeCompatible(building, buildingType))
                return;

            ChangeProgress(1);
        }

        private void OnRemoveFromBuilding(ActorHuman human, string building)
        {
            // Actor
            if(!human.IsJob(job))
                return;
            
            // Building
            var targetBuilding = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindDefaultStaffBuilding();
            var targetTest = string.IsNullOrEmpty(buildingType) || targetBuilding.IsType(buildingType);
            var test = string.IsNullOrEmpty(building) || targetBuilding.IsType(building);
            if(targetTest != test)
                return;
            if(!targetTest && !ActorBuilding.IsTypeCompatible(building, buildingType))
                return;

            // Removal uses the same filters as assignment, so a matching removal undoes one step.
            ChangeProgress(-1);
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("building", typeof(string)));
                list.Add(new KeyValuePair<string, Type>("job", typeof(string)));
                list.Add(new KeyValuePair<string, Type>("count", typeof(int)));
                return list;
            }
        }
    }
}
