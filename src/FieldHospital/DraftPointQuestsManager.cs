/*
 * Runs a singleton that periodically offers draft-point quests or scripted events and pays draft
 * points when a quest succeeds. Update turns game-time flow into one-unit ticks. Each tick lowers
 * the three per-difficulty cooldowns and calls TrySpawnQuest, which picks a difficulty from the
 * staff headcount and sends a random configured entry either to the quest flow or to a node
 * thread. Only one quest or event is tracked at a time, through _currentQuest and _currentThread,
 * and event handlers are attached and detached in step with them. Serialize and Deserialize store
 * the cooldowns, the active entry's name and its difficulty as strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Base;

using FSM;

namespace FieldHospital {
public class DraftPointQuestsManager : MonoSingleton<DraftPointQuestsManager>
{
    /// <summary>
    /// Resource key for the draft points that are checked against their cap and granted as quest
    /// rewards.
    /// </summary>
    private static string _draftPoints = "hiring_pts";
    
    /// <summary>
    /// Pool that SpawnQuest picks from at random; an empty array keeps CanSpawnQuest false.
    /// </summary>
    [SerializeField] private DraftPointQuest[] draftPointQuests;
    /// <summary>
    /// Set by OnQuestStart and cleared by OnQuestSuccess; while it is set, no new quest or event
    /// spawns.
    /// </summary>
    private GameEventQuest _currentQuest;
    /// <summary>
    /// Node thread of a running event; TryDisposeThread clears it when the thread ends or the
    /// manager is destroyed.
    /// </summary>
    private NodeThread _currentThread;

    /// <summary>
    /// Remaining cooldown per difficulty, keyed by the Difficulty value cast to int (0 easy, 1
    /// medium, 2 hard). It stays null until Initialize runs, and while it is null Update does no
    /// work.
    /// </summary>
    public Dictionary<int, float> QuestCooldowns { get; private set; }

    [Serializable]
    public struct DraftPointQuest
    {
        /// <summary>
        /// Decides whether SpawnQuest sends the entry to the quest flow or runs nodeParent as a
        /// node thread.
        /// </summary>
        public Type type;
        public string name;
        public string characterArt;
        public string description;
        public string reward;
        public string successDesc;
        public Sprite questIcon;
        /// <summary>
        /// Only the trigger set that matches the chosen difficulty becomes the quest's success
        /// conditions.
        /// </summary>
        public GameEventFSMObject.TriggerData[] easyTriggers;
        public GameEventFSMObject.TriggerData[] mediumTriggers;
        public GameEventFSMObject.TriggerData[] hardTriggers;
        /// <summary>
        /// Root of the node graph that runs for Event entries.
        /// </summary>
        public ScriptableParentNode nodeParent;
    }
    
    public enum Type
    {
        Quest,
        Event
    }
    
    public enum Difficulty
    {
        Easy,
        Medium,
        Hard
    }

    private PlayerActorsContainer ActorsContainer => PlayersManager.GetPlayerAgent<PlayerHuman>().Actors;
    private PlayerResourcesContainer ResourcesContainer => PlayersManager.GetPlayerAgent<PlayerHuman>().Resources;

    /// <summary>
    /// Difficulty of the latest spawn. It selects the triggers and the reward and is saved with the
    /// game, so it must not change until the active quest finishes.
    /// </summary>
    private Difficulty _currentQuestDifficulty;
    
    public void Initialize()
    {
        // Existing cooldowns are kept, so calling Initialize again after Deserialize does not
        // reset them.
        if (QuestCooldowns == null)
        {
            QuestCooldowns = new Dictionary<int, float>();

            QuestCooldowns[(int)Difficulty.Easy] = 0;
            QuestCooldowns[(int)Difficulty.Medium] = 0;
            QuestCooldowns[(int)Difficulty.Hard] = 0;
        }
    }

    private void Update()
    {
        if (QuestCooldowns == null || SceneLoader.IsLoadingScene)
            return;

        // Adds up scaled game time, so cooldowns drain with the game clock rather than with real
        // time.
        _rareUpdateTimer += DayTimeController.TimeFlowDeltaTime;

        // A loop rather than an if catches up when one frame carries more than one unit; for
        // example, a delta of 2.5 runs RareUpdate twice and leaves 0.5.
        while(_rareUpdateTimer > 1)
        {
            _rareUpdateTimer -= 1;
            RareUpdate();
        }
    }

    private float _rareUpdateTimer;
    
    /// <summary>
    /// Lowers each positive cooldown by one per unit of game time, then tries a spawn. A fractional
    /// remainder such as 0.5 ends at -0.5, which still counts as ready because the checks use &lt;=
    /// 0.
    /// </summary>
    private void RareUpdate()
    {
        if (QuestCooldowns[(int)Difficulty.Easy] > 0)
            QuestCooldowns[(int)Difficulty.Easy] -= 1;
        
        if (QuestCooldowns[(int)Difficulty.Medium] > 0)
            QuestCooldowns[(int)Difficulty.Medium] -= 1;
        
        if (QuestCooldowns[(int)Difficulty.Hard] > 0)
            QuestCooldowns[(int)Difficulty.Hard] -= 1;
        
        TrySpawnQuest();
    }

    /// <summary>
    /// A spawn needs at least one configured entry, no tracked quest or event, and the
    /// draft_quests_ready flag.
    /// </summary>
    private bool CanSpawnQuest => draftPointQuests.Length > 0 && _currentQuest == null && _currentThread == null && TempData.GetFlag("draft_quests_ready");

    private void TrySpawnQuest()
    {   
        if (CanSpawnQuest == false)
            return;
        
        //check resources
        if (ResourcesContainer.IsOverCap(_draftPoints) == true)
            return;
        
        // Only the highest threshold the headcount reaches is tried. For example, with a hard
        // threshold of 10 and 12 staff, a hard cooldown that is still running means no spawn at
        // all, even if the medium cooldown is zero.
        var count = CountActors();
        
        if (count >= GameData.Etc.draft_quests.hard_treshold_int)
        {
            if (QuestCooldowns[(int)Difficulty.Hard] <= 0)
                SpawnQuest(Difficulty.Hard);
        }
        else if (count >= GameData.Etc.draft_quests.medium_threshold_int)
        {
            if (QuestCooldowns[(int)Difficulty.Medium] <= 0)
                SpawnQuest(Difficulty.Medium);
        }
        else if (count >= GameData.Etc.draft_quests.easy_threshold_int && QuestCooldowns[(int)Difficulty.Easy] <= 0)
        {
            SpawnQuest(Difficulty.Easy);
        }
    }

    /// <summary>
    /// Headcount that decides the difficulty: the sum over five staff roles, with the same flag
    /// arguments for each.
    /// </summary>
    private int CountActors()
    {
        return ActorsContainer.CountActors("engineer", false, false, true) +
               ActorsContainer.CountActors("medic", false, false, true) +
               ActorsContainer.CountActors("nurse", false, false, true) +
               ActorsContainer.CountActors("scout", false, false, true) +       
               ActorsContainer.CountActors("doctor", false, false, true);
    }

    /// <summary>
    /// Sets the ready flag first, so only the active-entry and empty-pool checks can block. The
    /// cap, headcount and cooldown checks are skipped, but SpawnQuest still starts the cooldown.
    /// </summary>
    public void ForceSpawnQuest(Difficulty difficulty)
    {
        TempData.SetFlag("draft_quests_ready", true);
        
        if (CanSpawnQuest == false)
            return;
        
        SpawnQuest(difficulty);
    }

    /// <summary>
    /// Picks a random entry, starts it as a quest or an event, then restarts that difficulty's
    /// cooldown in seconds. For example, a medium cooldown of 2 days with a TimeFlow of 48 gives 2
    /// * 86400 / 48 = 3600; easy always uses one day.
    /// </summary>
    private void SpawnQuest(Difficulty difficulty)
    {
        _currentQuestDifficulty = difficulty;
        
        // Unity's integer Random.Range excludes the upper bound, so any index from 0 to Length-1
        // can be picked.
        DraftPointQuest quest = draftPointQuests[UnityEngine.Random.Range(0, draftPointQuests.Length)];

        if(quest.type == Type.Quest)
        {
            InitializeQuest(quest);
        }
        else if(quest.type == Type.Event)
        {
            InitializeEvent(quest);
        }

        // Days to seconds, tied to daylight length
        QuestCooldowns[(int)difficulty] = ((difficulty == Difficulty.Medium ? GameData.Etc.draft_quests.medium_cd_int : difficulty == Difficulty.Hard ? GameData.Etc.draft_quests.hard_cd_int  : 1)) * 24 * 3600 / DayTimeController.TimeFlow;
    }
    
    /// <summary>
    /// Builds quest data from the entry and the current difficulty and passes it to
    /// GameFlowManager. The OnStart handler is attached before that call so the quest's start is
    /// caught.
    /// </summary>
    private void InitializeQuest(DraftPointQuest questData) {
        var rawData = new GameEventQuest.QuestRawData();

        rawData.questName = questData.name;
        
        // Only the art output is kept, and every draft quest uses the neutral mood.
        CharacterMoodHolder.GetCharacterMoodData(questData.characterArt, "Neutral", true, out var art, out _);
        rawData.characterArt = art;
        
        rawData.descriptionLockit = questData.description;
        rawData.rewardLockit = questData.reward;
        rawData.successDescLockit = questData.successDesc;

        rawData.conditionsData = _currentQuestDifficulty switch
        {
            Difficulty.Medium => questData.mediumTriggers,
            Difficulty.Hard => questData.hardTriggers,
            _ => questData.easyTriggers
        };
        
        // Draft quests get no fail conditions.
        rawData.failConditionsData = Array.Empty<GameEventFSMObject.TriggerData>();

        rawData.icon = questData.questIcon;

        Events.Gameplay.Quest.OnStart += OnQuestStart;

        GameFlowManager.InitializeQuest(rawData);
    }
    
    /// <summary>
    /// Adopts the first quest start reported while no quest is tracked. It then swaps the start
    /// handler for the success handler, so the reward is paid once.
    /// </summary>
    public void OnQuestStart(GameEventQuest quest)
    {
        if(_currentQuest != null)
            return;
        
        _currentQuest = quest;

        Events.Gameplay.Quest.OnStart -= OnQuestStart;

        Events.Gameplay.Quest.OnSuccess += OnQuestSuccess;
    }

    public void OnQuestSuccess(GameEventQuest quest)
    {
        // Success of any other quest is ignored, and this handler stays attached.
        if(_currentQuest != quest)
            return;

        var container = ResourcesContainer;
        // The reward follows the difficulty saved at spawn; any value other than Medium or Hard
        // pays the easy amount.
        container.ChangeAmount(_draftPoints, _currentQuestDifficulty switch
            {
                Difficulty.Medium => GameData.Etc.draft_quests.medium_reward_int,
                Difficulty.Hard => GameData.Etc.draft_quests.hard_reward_int,
                _ => GameData.Etc.draft_quests.easy_reward_int
            });
        
        _currentQuest = null;

        Events.Gameplay.Quest.OnSuccess -= OnQuestSuccess;
    }

    private void InitializeEvent(DraftPointQuest questEvent)
    {
        questEvent.nodeParent.GetNode().SetSerializationPath("Custom_Node");
        
        _currentThread = NodeThread.GetThread();
        // OnEnd is hooked before FireThread, so an end raised while the thread fires still clears
        // _currentThread.
        _currentThread.OnEnd += OnThreadEnd;
        _currentThread.FireThread(questEvent.nodeParent.GetNode());
    }

    /// <summary>
    /// Restores a quest by matching the entry name. The first match is started; if nothing matches,
    /// nothing happens.
    /// </summary>
    private void InitializeQuest(string name) {

        foreach(var quest in draftPointQuests)
        {
            if(quest.name == name)
            {
                InitializeQuest(quest);
                return;
            }
        }
    }
    
    public void OnThreadEnd()
    {
        TryDisposeThread();
    }

    /// <summary>
    /// Once _currentThread is null, repeated calls do nothing. The handler is detached before
    /// ForceEndThread, so an OnEnd raised by ending the thread does not re-enter here.
    /// </summary>
    private void TryDisposeThread()
    {
        if (_currentThread == null)
            return;
        
        _currentThread.OnEnd -= OnThreadEnd;
        _currentThread.ForceEndThread(true);
        _currentThread = null;
    }
    
    /// <summary>
    /// Detaches both quest handlers, whichever is attached, and ends any running event thread.
    /// </summary>
    public override void OnDestroy()
    {
        base.OnDestroy();
        Events.Gameplay.Quest.OnStart -= OnQuestStart;
        Events.Gameplay.Quest.OnSuccess -= OnQuestSuccess;
        
        TryDisposeThread();
    }
    
    /// <summary>
    /// Writes one pair per cooldown, using the index 0..Count-1 as the key; this matches the three
    /// entries Initialize adds. The active entry is named by the quest's name or, for an event, by
    /// the thread's ToString. The name is empty when neither is active.
    /// </summary>
    public static void Serialize(out StringFloatPair[] questCooldowns, out StringStringPair currentQuest)
    {
        questCooldowns = new StringFloatPair[Instance.QuestCooldowns.Count];

        for (int i = 0; i < Instance.QuestCooldowns.Count; i++)
        {
            questCooldowns[i] = new StringFloatPair(i switch
            {
                1 => "medium",
                2 => "hard",
                _ => "easy"
            }, Instance.QuestCooldowns[i]);
        }

        var questName = string.Empty;
        
        if (Instance._currentQuest != null)
            questName = Instance._currentQuest.QuestName;
        else if (Instance._currentThread != null)
            questName = Instance._currentThread.ToString();
        
        currentQuest = new StringStringPair(questName, Instance._currentQuestDifficulty switch
        {
            Difficulty.Medium => "medium",
            Difficulty.Hard => "hard",
            _ => "easy"
        });
    }

    public static void Deserialize(StringFloatPair[] questCooldowns, StringStringPair currentQuestEvent)
    {
        if (Instance.QuestCooldowns == null)
        {
            Instance.Initialize();
        }
        
        for(int i = 0; i < questCooldowns.Length; i++)
        {
            // Any unknown key maps to the easy slot.
            Instance.QuestCooldowns[questCooldowns[i].key switch
            {
                "medium" => 1,
                "hard" => 2,
                _ => 0
            }] = questCooldowns[i].value;
        }

        // Unrecognised difficulty text falls back to Easy.
        Instance._currentQuestDifficulty = currentQuestEvent.value switch
        {
            "medium" => Difficulty.Medium,
            "hard" => Difficulty.Hard,
            _ => Difficulty.Easy
        };
        
        // An event is recovered by finding the live thread whose ToString equals the saved name
        // and reattaching OnEnd. If no thread matches, the name is treated as a quest and
        // restarted through the name lookup.
        foreach(var thread in MonoSingleton<NodeTicker>.Instance.ActiveThreads)
        {
            if(thread.ToString() == currentQuestEvent.key)
            {
                Instance._currentThread = thread;
                Instance._currentThread.OnEnd += Instance.OnThreadEnd;
                return;
            }
        }
        
        Instance.InitializeQuest(currentQuestEvent.key);
    }
}
}
