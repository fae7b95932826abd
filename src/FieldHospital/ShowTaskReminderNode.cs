/*
 * Adds a timed task reminder to the HUD quest list for a set of actors and counts it down each
 * game minute. Begin collects actors from the linked input, builds quest raw data from the other
 * links plus a text line per actor, and skips everything when no actors arrive. The countdown
 * lives in currentTime, which OnTimeChanged decrements until the quest is disposed at zero. On
 * save, the remaining time and the quest text go into node storage under keys prefixed with Name,
 * and OnGameLoaded rebuilds and re-adds the quest from them.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;
using Base;

namespace FieldHospital
{
    public class ShowTaskReminderNode : ActionNode, IEventNode
    {
        public ShowTaskReminderNode(NodeData data) : base(data) {
            task = GameEventFactory.GetEvent(GameEvent.EventType.Quest) as GameEventQuest;
            taskData = new GameEventQuest.QuestRawData();
            units = new List<ActorHuman>();

            // Keys include the node's Name, so nodes with different names keep separate saved
            // values, e.g. Name "A" gives "AadditionalData".
            additionalDataCache = Name + "additionalData";
            currentTimeCache = Name + "currentTime";
        }

        private string additionalDataCache;
        private string currentTimeCache;

        /// <summary>
        /// Scratch list filled in Begin and cleared before Begin returns; only CreateTaskRawData
        /// reads it.
        /// </summary>
        private List<ActorHuman> units;
        private GameEventQuest.QuestRawData taskData;
        private GameEventQuest task;
        /// <summary>
        /// Minutes left on the shown task; saved in OnGameSave and restored in OnGameLoaded.
        /// </summary>
        private int currentTime;

        public override void Begin()
        {
            base.Begin();
            var receivedActors = GetLinkedObject("actors");

            if (receivedActors != null)
            {
                // Three input shapes are accepted: a typed actor list, an object list whose items
                // are cast with as (items that are not actors are added as null), or a single
                // actor; any other object adds nothing.
                if (receivedActors is List<ActorHuman>)
                    units.AddRange(receivedActors as List<ActorHuman>);
                else if (receivedActors is List<object>)
                {
                    List<object> list = receivedActors as List<object>;

                    for (int i = 0; i < list.Count; i++)
                        units.Add(list[i] as ActorHuman);
                }
                else 
                {
                    var actor = receivedActors as ActorHuman;

                    if (actor != null)
                        units.Add(actor);
                }

            }

            CreateTaskRawData();

            // No actors means no quest and no timer, and the node just ends.
            if (taskData == null || units.Count == 0)
            {
                units.Clear();
                End();
                return;
            }

            task.Initialize(taskData,null);
            MonoSingleton<HUDQuestManager>.Instance.AddQuest(task);

            currentTime = task.QuestTimer;

            SubscribeToEvent();

            // Actor references are not kept; their text already lives in the raw data.
            units.Clear();
            End();
        }

        private void SubscribeToEvent()
        {
            NodeThread.Current.SubscribeToEvent(Events.Gameplay.Time.OnMinutePass, this, OnTimeChanged);
        }

        private void UnsubscribeToEvent()
        {
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Time.OnMinutePass, this);
        }
        private void OnTimeChanged()
        {
            // If the quest timer starts at 3, the third minute event brings currentTime to 0,
            // disposes the quest and stops the countdown; no output is raised here.
            currentTime -= 1;
            MonoSingleton<HUDQuestManager>.Instance.RefreshQuestTimer(task, currentTime);

            if(currentTime<=0)
            {
                MonoSingleton<HUDQuestManager>.Instance.DisposeQuest(task);
                UnsubscribeToEvent();
            }
        }

        private void CreateTaskRawData(bool isLoad = false)
        {
            string additionalData = "";

            // On a fresh start the text is each actor's short string joined by newlines with none
            // at the end, e.g. two actors give "first\nsecond"; while a load is pending, the saved
            // text is used instead.
            if (!GameSave.LoadPending)
            {
                for (int i = 0; i < units.Count; i++)
                {
                    additionalData += units[i].ToStringShort();
                    if (i < units.Count - 1) additionalData += "\n";
                }
            }
            else
            {
                string receivedData;
                Load(out receivedData, additionalDataCache);
                additionalData = receivedData;
            }

            taskData.icon = ScriptableSingleton<IconContainer>.Instance.FindUnitIcon(GetLinkedString("job"));
            taskData.questDataType = GameEventQuest.QuestType.Task;
            taskData.questName = GetLinkedString("title");
            // isLoad keeps the minutes restored from storage instead of restarting from the linked
            // time.
            taskData.questTimer = isLoad ? currentTime : (int)GetLinkedNumber("time") ;
            taskData.hidden = false;
            taskData.location = GetLinkedString("location");
            taskData.additionalData = additionalData;
        }

        public void OnGameSave()
        {
            Save(currentTime, currentTimeCache);
            // Saves the quest's own AdditionalData, which CreateTaskRawData reads back while
            // GameSave.LoadPending is set.
            Save(task.AdditionalData, additionalDataCache);
        }

        public void OnGameLoaded()
        {
            int receivedTime;
            Load(out receivedTime, currentTimeCache);
            // currentTime must be restored before CreateTaskRawData(true), which copies it into
            // questTimer.
            currentTime = receivedTime;

            CreateTaskRawData(true);

            task.Initialize(taskData, null);
            MonoSingleton<HUDQuestManager>.Instance.AddQuest(task);

            //in case it haven't unsubscribe for some reason
            UnsubscribeToEvent();

            SubscribeToEvent();
        }

        static string EditorType { get { return "FSM.ActionNodeEditor"; } }

        static List<KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var items = new List<System.Collections.Generic.KeyValuePair<string, System.Type>>();

                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("job", typeof(string)));
                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("title", typeof(string)));
                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("location", typeof(string)));
                // Typed as IList, though Begin also accepts a single actor.
                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actors", typeof(System.Collections.IList)));
                items.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("time", typeof(int)));

                return items;
            }
        }
    }
}
