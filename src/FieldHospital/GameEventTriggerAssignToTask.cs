/*
 * Tracks workers assigned to an upgrade task, or to any task when the setting is "Any".
 * AutoComplete seeds Progress with the current assigned count, capped at ProgressMax. Events are
 * subscribed only when that does not complete the trigger. After that, assignments add a step,
 * removals take one away and completing the task fills the trigger.
 */
using Base;
using static Base.GameData;
using System;
using System.Collections.Generic;


namespace FieldHospital
{
    public class GameEventTriggerAssignToTask : GameEventTrigger
    {
        private string  observedTask;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.AssignToTask;

        protected override void InitializeInner(ITriggerSource source)
        {
            observedTask = source.GetString("task");

            // Return if conditions are already met
            if(!AutoComplete())
            {
                Events.Gameplay.Workers.OnWorkerAssignedToTask  += OnTaskGetAssigned;
                Events.Gameplay.Workers.OnWorkerRemoveFromTask  += OnRemoveFromTask;
                Events.Gameplay.Workers.OnTaskCompleted         += OnTaskCompleted;
            }
        }

        protected override bool AutoComplete(int count = 1)
        {
            // Example: ProgressMax 2 with 5 actors on the task seeds Progress with 2.
            int current = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.CountAllActorsAssignedToSameTask(observedTask);

            if(current > ProgressMax)
                current = (int)ProgressMax;

            return base.AutoComplete(current);
        }

        public override void Dispose()
        {
            base.Dispose();
            Events.Gameplay.Workers.OnWorkerAssignedToTask  -= OnTaskGetAssigned;
            Events.Gameplay.Workers.OnWorkerRemoveFromTask  -= OnRemoveFromTask;
            Events.Gameplay.Workers.OnTaskCompleted         -= OnTaskCompleted;
        }

        private void OnTaskGetAssigned(ActorHuman human, string task)
        {
            // Passes for an exact task match, or for any non-null task when observing "Any".
            if(observedTask != task && !(task != null && observedTask == "Any"))
                return;

            ChangeProgress(1);
        }

        private void OnRemoveFromTask(ActorHuman human, string task)
        {
            if(observedTask != task && !(task != null && observedTask == "Any"))
                return;

            ChangeProgress(-1);
        }

        private void OnTaskCompleted(IWorkerTaskTarget room, string taskType, string taskKey)
        {
            if(observedTask != taskKey && !(taskKey != null && observedTask == "Any"))
                return;

            // Fills to the cap through the float overload. With Progress 1 and ProgressMax 3 it
            // passes 2, which is above the fraction 0, giving 1 + 2 = 3. When already at 3 it
            // passes 0, which is ignored.
            ChangeProgress(ProgressMax - Progress);
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("task", typeof(string)));
                list.Add(new KeyValuePair<string, Type>("count", typeof(int)));
                return list;
            }
        }

        private static string InputForOverridePredefinedPopups => "task";

        /// <summary>
        /// Options for the "task" input: "Any" first, then every upgrade key; other headers get
        /// null.
        /// </summary>
        private static string[] GetOverridePredefinedPopups(string header, string param)
        {
            if(header != InputForOverridePredefinedPopups)
                return null;
  
            var list    = new List<string>();
            list.Add("Any");
            list.AddRange(Upgrades.Keys);

            if(list.Count == 0)
                return null;

            return list.ToArray();
        }
    }
}
