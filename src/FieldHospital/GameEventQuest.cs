/*
 * A quest or task event built from QuestRawData. Initialize copies the raw fields and, for the
 * Quest type only, builds success and fail triggers. Fire then announces the start and shows the
 * prompt. The outcome comes from the inherited trigger callbacks or, when no IQuestHandle is
 * given, from a countdown of questTimer run once per Tick. ProcessSucess and ProcessFailure play a
 * sound unless the quest is hidden, then raise the quest success or fail events. questFailed stops
 * a success from being processed after a timed-out failure.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital
{
    public class GameEventQuest : GameEvent
    {
        /// <summary>
        /// Only Quest makes Initialize build triggers; IsTask tests for Task.
        /// </summary>
        public enum QuestType
        {
            Quest = 0,
            Task,
            ScoutMission,
            ScoutLocation,
            ScoutDepot,
            ReturnToHospital
        }
        /// <summary>
        /// Plain input record for Initialize. conditions and failConditions are the node form, and
        /// conditionsData and failConditionsData the data form. The node form is used whenever
        /// conditions is non-null.
        /// </summary>
        public class QuestRawData
        {
            public string               questName;
            public string               questNamePrefix;
            public int                  questIDHash;
            public Sprite               characterArt;
            public Sprite               icon;
            public QuestType            questDataType;
            public int                  questTimer;
            public string               soundEvent;
            public int                  triggerDelay;
            public bool                 hidden;
            public bool                 mainQuest;
            public string               location;
            public string               descriptionLockit;
            public string               rewardLockit;
            public string               successDescLockit;
            public List<TriggerNode>    conditions;
            public GameEventFSMObject.TriggerData[] conditionsData;
            public List<TriggerNode>    failConditions;
            public GameEventFSMObject.TriggerData[] failConditionsData;
            public string               additionalData;
        }

        /// <summary>
        /// When a handle is supplied, Tick does not count down questTimer.
        /// </summary>
        public interface IQuestHandle
        {
            float   RemainingTime { get; }
        }

    #region vars
        /// <summary>
        /// Counted down by one per Tick while handle is null; reaching zero decides the quest.
        /// Dispose zeroes it, which stops the countdown.
        /// </summary>
        private int             questTimer;
        /// <summary>
        /// Set only by a timer failure in Tick, and checked in OnConditionsMet so a later success
        /// is not processed.
        /// </summary>
        private bool            questFailed;
        private bool            hidden;
        private bool            mainQuest;
        private string          location;
        private string          descriptionLockit;
        private string          rewardLockit;
        private string          successDescLockit;
        private string          additionalData;
        private QuestType       questDataType;

        private IQuestHandle    handle;
    #endregion vars
    #region properties
        public override EventType EnumType => EventType.Quest;
        public List<GameEventTrigger> QuestTriggers => triggers;
        public List<GameEventTrigger> FailTriggers => failTriggers;
        protected override string       CommunicateKey => QuestName;
        public string                   QuestName { get; private set; }
        public string                   QuestNamePrefix { get; private set; }
        public int                      QuestIDHash { get; private set; }
        public Sprite                   CharacterArt { get; private set; }
        public Sprite                   Icon { get; private set; }
        public int                      QuestTimer => questTimer;
        public string                   Location => location;
        public string                   DescriptionLockit => descriptionLockit;
        public string                   RewardLockit => rewardLockit;
        public string                   SuccessDescLockit => successDescLockit;
        public bool                     Hidden => hidden;
        public bool                     MainQuest => mainQuest;
        public QuestType                QuestDataType => questDataType;
        public string                   AdditionalData => additionalData;
        public IQuestHandle             Handle => handle;
        public bool                     IsTask => QuestDataType == QuestType.Task;
    #endregion properties

        /// <summary>
        /// questFailed is reset first so a reused instance starts unfailed. Non-Quest types copy
        /// their data but get no triggers built here.
        /// </summary>
        public void Initialize(QuestRawData rawData, IQuestHandle handle)
        {
            questFailed = false;

            QuestName               = rawData.questName;
            QuestNamePrefix         = rawData.questNamePrefix;
            QuestIDHash             = rawData.questIDHash;
            CharacterArt            = rawData.characterArt;
            Icon                    = rawData.icon;
            questDataType           = rawData.questDataType;
            questTimer              = rawData.questTimer;
            soundEvent              = rawData.soundEvent;
            triggerDelay            = rawData.triggerDelay;
            hidden                  = rawData.hidden;
            mainQuest               = rawData.mainQuest;
            location                = rawData.location;
            descriptionLockit       = rawData.descriptionLockit;
            rewardLockit            = rawData.rewardLockit;
            successDescLockit       = rawData.successDescLockit;
            additionalData          = rawData.additionalData;
            this.handle             = handle;

            // Success and fail lists always come from the same form. If conditions is non-null,
            // the node lists are used for both; otherwise both TriggerData arrays are used, even
            // if failConditions was set.
            if(questDataType == QuestType.Quest)
            {
                if (rawData.conditions != null)
                {
                    InitializeConditions(rawData.conditions, false);
                    InitializeConditions(rawData.failConditions, true);
                }
                else
                {
                    InitializeConditions(rawData.conditionsData, false);
                    InitializeConditions(rawData.failConditionsData, true);
                }

                // The counts are taken after both InitializeConditions calls, so they include
                // every trigger built.
                triggerCount            = triggers.Count;
                failTriggerCount        = failTriggers.Count;
            }
        }

        public override void Fire()
        {
            // Base Fire runs first, then the start event, then the prompt, which TryShowPrompt may
            // still skip.
            base.Fire();

            Events.Gameplay.Quest.OnStart.Invoke(this);

            TryShowPrompt();
        }

        protected override void TryShowPrompt()
        {
            // No prompt for a quest already met, a hidden one, or while a save is still loading.
            if(conditionsMet || Hidden || GameSave.LoadPending)
                return;

            // Show the prompt...
            Events.Gameplay.Quest.OnCommunicateStart.Invoke(this);

            SceneAudioManager.Play2DSound("FB_HQ_New");
        }

        protected override void OnConditionsMet()
        {
            base.OnConditionsMet();

            // Check if failure was not met before
            if(!questFailed)
                ProcessSucess();
        }

        protected override void OnFailConditionsMet()
        {
            base.OnFailConditionsMet();

            ProcessFailure();
        }

        public override void Dispose()
        {
            base.Dispose();

            questTimer    = 0;
        }

        /// <summary>
        /// Countdown example: questTimer 3 with no handle reaches 0 on the third Tick and is
        /// decided then. It is not decremented again, because the guard needs questTimer &gt; 0. A
        /// quest with only fail triggers succeeds on timeout. Any other mix, including no triggers
        /// at all, fails and sets questFailed.
        /// </summary>
        public override bool Tick()
        {
            if(handle == null && questTimer > 0)
            {
                questTimer--;

                if(questTimer <= 0)
                {
                    if(failTriggers.Count > 0 && triggers.Count == 0)
                    {
                        // For other events - they get "success", others fail (probably this event generates a fail event later in time, this is just delayed response)
                        ProcessSucess();

                    }else{

                        questFailed = true;
                        ProcessFailure();
                    }
                }
            }

            // base.Tick runs on every call, including the tick on which the timer decided the
            // outcome.
            return base.Tick();
        }

        // ICommunicateCallback IMPLEMENTATION
        public override void OnCallback(string marker)
        {
            // Only the communicate marker finishes the prompt; other markers are ignored.
            if(marker != Param.Communicate)
                return;

            Events.Gameplay.Quest.OnCommunicateFinish.Invoke(this);
        }

        /// <summary>
        /// The success sound is skipped for hidden quests, but both events are always raised;
        /// OnNodeComplete carries only the name.
        /// </summary>
        private void ProcessSucess()
        {
            if(!Hidden)
                SceneAudioManager.Play2DSound("FB_HQ_Success");

            Events.Gameplay.Quest.OnSuccess.Invoke(this);
            Events.Gameplay.Quest.OnNodeComplete.Invoke(QuestName);
        }

        private void ProcessFailure()
        {
            if(!Hidden)
                SceneAudioManager.Play2DSound("FB_HQ_Fail");

            conditionsMet = true;   // To prevent this trigger being fired more than once (cos sometimes we need ticks to send other messages)

            Events.Gameplay.Quest.OnFail.Invoke(this);
            Events.Gameplay.Quest.OnNodeFail.Invoke(QuestName);
        }
    }
}
