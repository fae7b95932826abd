/*
 * Loads a level's node graph and runs it on a node thread, and keeps the level's live quests and
 * FSM events. It ticks them every game minute. A quest is dropped when its Tick returns true; an
 * FSM event is dropped when it reports ReadyToDispose. When a save is being loaded, the level
 * graph and chapter FSM events are not fired. Instead SetQuestDataFromSave rebuilds the FSM events
 * and reapplies saved trigger progress. Static helpers reach the single instance to fire named
 * nodes and set thread variables. They do nothing while no level node is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class GameFlowManager : MonoSingleton<GameFlowManager>
	{
		public int Day { get { return _day; } }
		public string Level { get; private set; }

		[SerializeField]
		[LevelToLoad]
		private string scenarioToLoad;
		[SerializeField]
		private FSMDebugParam[] fsmDebugParams;
		[SerializeField]
		private StringIntPair[] defaultCheats;

		private int _day;
		private NodeThread levelNodeThread;
		private ScriptableParentNode _levelNodeSource;
		private ParentNode _levelNode;
		private bool _blockEventInitialization;

		private List<GameEventQuest> _quests = new List<GameEventQuest>(100);
		private List<GameEventFSM> _fsmEvents = new List<GameEventFSM>(100);

		public override void Awake()
		{
			base.Awake();
			// The day starts at -1 because OnDayStart increments before use, so the first day
			// start makes Day 0.
			this._day = -1;
			Events.Gameplay.Time.OnMinutePass += OnTimePass;
			Events.Gameplay.Time.OnDayStart += OnDayStart;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			// Teardown order: dispose quests, force-end the level thread, dispose and clear FSM
			// events, dispose and unload the level asset, and dispose the FSMs of the chapter's
			// event objects. Time events are unsubscribed last.
			for (int i = 0; i < this._quests.Count; i++)
			{
				this._quests[i].Dispose();
			}
			if (levelNodeThread != null)
			{
				levelNodeThread.ForceEndThread(true);
			}
			foreach (GameEventFSM _fsmEvent in _fsmEvents)
			{
				_fsmEvent.Dispose();
			}
			_fsmEvents.Clear();

			if (_levelNodeSource != null)
			{
				_levelNodeSource.Dispose();
				Resources.UnloadAsset(_levelNodeSource);
			}
			List<GameEventFSMObject> fsmEvents = new List<GameEventFSMObject>();
			GameEventFSMContainer.GetAllEventsForChapter(Level, ref fsmEvents);
			foreach (GameEventFSMObject fsm in fsmEvents)
			{
				fsm.FSM.Dispose();
			}

			Events.Gameplay.Time.OnMinutePass -= OnTimePass;
			Events.Gameplay.Time.OnDayStart -= OnDayStart;
		}

		/// <summary>
		/// This function is called when loading the game. Its goal is to set the level
		/// as we don't load the scene on game load but instead later.
		/// </summary>
		public void SetLeverAfterLoad(string level)
		{
			// Outside a pending save load this call is ignored, so it cannot change the level
			// during normal play.
			if (!GameSave.LoadPending)
			{
				return;
			}
			Level = level;
			TempData.SetString("LastLevel", Level);
		}

		public void LoadLevel(string level = "")
		{
			// A level named "MOD" plus the directory separator plus a name resolves to
			// Mods/<name>/<name>.mod under the streaming assets path. That file is parsed as JSON
			// node data. Other names load a ScriptableParentNode from Resources/Levels. In both
			// branches, a missing source logs an error and returns before Level is set.
			if (level.StartsWith("MOD"))
			{
				char seperator = Path.DirectorySeparatorChar;
				string modName = level.Replace($"MOD{seperator}", "");
				string path = $"{Application.streamingAssetsPath}{seperator}Mods{seperator}{modName}{seperator}{modName}.mod";
				if (!File.Exists(path))
				{
					Debug.LogError("Mod level node not found at path " + path + "!");
					return;
				}
				ParentNodeData data = JsonUtility.FromJson<ParentNodeData>(File.ReadAllText(path));
				this._levelNode = data.GetNode() as ParentNode;
			}
			else
			{
				string path = "Levels/" + level;
				_levelNodeSource = Resources.Load<ScriptableParentNode>(path);
				if (_levelNodeSource == null)
				{
					Debug.LogError($"Level node {path} not found in the Resources/Levels folder!");
					return;
				}
				this._levelNode = _levelNodeSource.GetNode();
			}

			Level = level;
			TempData.SetString("LastLevel", Level);

			levelNodeThread = NodeThread.GetThread();
			// Auto-collect is turned off on the level thread, which is then kept in
			// levelNodeThread and later driven by RaiseNodeEvent and the SetEvent helpers.
			levelNodeThread.ToggleAutoCollect(false);
			_levelNode.SetSerializationPath(null, null);
			if (!GameSave.LoadPending)
			{
				// A fresh start fires the graph's entry, then the "OnInit" action of TriggerNode
				// nodes, then OnTimeNode nodes. A pending save load skips all three.
				levelNodeThread.FireThread(_levelNode, null);
				levelNodeThread.FireThreadByCustomAction(_levelNode, typeof(TriggerNode), "OnInit", true);
				levelNodeThread.FireThread(_levelNode, typeof(OnTimeNode));
			}

			_blockEventInitialization = GameSave.LoadPending;

			if (!GameSave.LoadPending)
			{
				// Fresh starts create and fire every FSM event listed for this chapter. On a save
				// load, those events come from SetQuestDataFromSave.
				List<GameEventFSMObject> fsmEvents = new List<GameEventFSMObject>();
				GameEventFSMContainer.GetAllEventsForChapter(level, ref fsmEvents);
				foreach (GameEventFSMObject fsm in fsmEvents)
				{
					InitializeFSMEvent(fsm);
				}
			}
			_blockEventInitialization = false;
			// This event is raised in both the fresh-start and the save-load paths, after the flag
			// is cleared.
			Events.Player.State.OnLevelInitialized.Invoke();
		}

		#region events
		private void TickEvents()
		{
			// RemoveAt(i--) steps back so the element that shifts into slot i is not skipped.
			for (int i = 0; i < this._quests.Count; i++)
			{
				if (this._quests[i].Tick())
				{
					this._quests[i].Dispose();
					this._quests.RemoveAt(i--);
				}
			}

			for (int i = 0; i < _fsmEvents.Count; i++)
			{
				// An FSM event is either disposed and removed or ticked in a given pass, never
				// both.
				if (_fsmEvents[i].ReadyToDispose)
				{
					_fsmEvents[i].Dispose();
					_fsmEvents.RemoveAt(i--);
				}
				else
				{
					_fsmEvents[i].Tick();
				}
			}
		}

		public static void InitializeQuest(GameEventQuest.QuestRawData data)
		{
			GameEventQuest quest = GameEventFactory.GetEvent(GameEvent.EventType.Quest) as GameEventQuest;
			quest.Initialize(data, null);
			MonoSingleton<GameFlowManager>.Instance._quests.Add(quest);
			// When a save is pending, the quest is also added to the HUD quest manager right after
			// firing.
			quest.Fire();
			if (GameSave.LoadPending)
			{
				MonoSingleton<HUDQuestManager>.Instance.AddQuest(quest);
			}
		}

		public static void InitializeFSMEvent(string eventName)
		{
			GameEventFSMObject fsmEvent = GameEventFSMContainer.FindEvent(eventName);
			// An unknown event name returns quietly with nothing created.
			if (!fsmEvent)
			{
				return;
			}
			MonoSingleton<GameFlowManager>.Instance.InitializeFSMEvent(fsmEvent);
		}

		private GameEventFSM InitializeFSMEvent(GameEventFSMObject eventSource)
		{
			// The serialization path is set even when initialization is blocked and null is
			// returned.
			eventSource.FSM.GetNode().SetSerializationPath("FSM_Event");
			if (_blockEventInitialization)
			{
				return null;
			}
			GameEventFSM fsm = GameEventFactory.GetEvent(GameEvent.EventType.FSM) as GameEventFSM;
			fsm.Initialize(eventSource);
			_fsmEvents.Add(fsm);
			fsm.Fire();
			return fsm;
		}

		public static int GetLevelSeed()
		{
			// The seed is the hash code of the current level name string. It needs Level to be
			// set, which happens in LoadLevel or SetLeverAfterLoad.
			return MonoSingleton<GameFlowManager>.Instance.Level.GetHashCode();
		}
		#endregion

		#region TIME
		private void OnDayStart(int dayID)
		{
			this._day++;
		}

		private void OnTimePass(int hour, int minute)
		{
			TickEvents();
		}
		#endregion

		public static Actor FilterActor(string filter)
		{
			return Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindActorByFilter(filter);
		}

		public static void RaiseNodeEvent(string node)
		{
			// Returns silently when no manager exists or no level node has been loaded. The same
			// guard appears in the SetEvent helpers below.
			if (MonoSingleton<GameFlowManager>.Instance == null || MonoSingleton<GameFlowManager>.Instance._levelNode == null)
			{
				return;
			}
			MonoSingleton<GameFlowManager>.Instance.levelNodeThread.FireThreadByName(MonoSingleton<GameFlowManager>.Instance._levelNode, node);
		}

		public static void SetEventString(string name, string value)
		{
			if (MonoSingleton<GameFlowManager>.Instance == null || MonoSingleton<GameFlowManager>.Instance._levelNode == null)
			{
				return;
			}
			MonoSingleton<GameFlowManager>.Instance.levelNodeThread.SetString(name, value);
		}

		public static void SetEventNumber(string name, float value)
		{
			if (MonoSingleton<GameFlowManager>.Instance == null || MonoSingleton<GameFlowManager>.Instance._levelNode == null)
			{
				return;
			}
			MonoSingleton<GameFlowManager>.Instance.levelNodeThread.SetNumber(name, value);
		}

		public static void SetEventObject(string name, object value)
		{
			if (MonoSingleton<GameFlowManager>.Instance == null || MonoSingleton<GameFlowManager>.Instance._levelNode == null)
			{
				return;
			}
			MonoSingleton<GameFlowManager>.Instance.levelNodeThread.SetObject(name, value);
		}

		#region SAVE
		public void GetQuestDataForSave(out LevelGameSaveContainer.QuestData[] data)
		{
			// Quests fill the array first and FSM events follow, offset by the quest count.
			// Example: 3 quests and 2 FSM events make 5 entries, with the FSM events at 3 and 4.
			// Each entry saves one progress value per trigger.
			data = new LevelGameSaveContainer.QuestData[this._quests.Count + this._fsmEvents.Count];
			for (int i = 0; i < this._quests.Count; i++)
			{
				List<GameEventTrigger> triggers = this._quests[i].QuestTriggers;
				float[] progresses = new float[triggers.Count];
				for (int j = 0; j < triggers.Count; j++)
				{
					progresses[j] = triggers[j].Progress;
				}
				data[i] = new LevelGameSaveContainer.QuestData(GameEvent.EventType.Quest, this._quests[i].QuestName, progresses, -1);
			}
			for (int i = 0; i < this._fsmEvents.Count; i++)
			{
				List<GameEventTrigger> triggers = this._fsmEvents[i].EventTriggers;
				float[] progresses = new float[triggers.Count];
				for (int j = 0; j < triggers.Count; j++)
				{
					progresses[j] = triggers[j].Progress;
				}
				// Quests save -1 for the thread slot; FSM events save their thread ID, or -1 when
				// they have no thread.
				data[i + this._quests.Count] = new LevelGameSaveContainer.QuestData(GameEvent.EventType.FSM, this._fsmEvents[i].Name, progresses, this._fsmEvents[i].Thread != null ? this._fsmEvents[i].Thread.ThreadID : -1);
			}
		}

		public void SetQuestDataFromSave(LevelGameSaveContainer.QuestData[] data)
		{
			foreach (LevelGameSaveContainer.QuestData block in data)
			{
				// FSM blocks are handled first. A missing event is created from its container
				// source, and a block whose source cannot be found is skipped.
				if (block.typ == (int)GameEvent.EventType.FSM)
				{
					GameEventFSM fsm = this.FindFSMEventWithName(block.qst);
					if (fsm == null)
					{
						GameEventFSMObject eventSource = GameEventFSMContainer.FindEvent(block.qst);
						if (!eventSource)
						{
							continue;
						}
						fsm = InitializeFSMEvent(eventSource);
					}
					List<GameEventTrigger> triggers = fsm.EventTriggers;
					// Only as many values are applied as both lists hold. Example: 3 triggers and
					// 2 saved values set only the first two.
					for (int i = 0; i < triggers.Count && i < block.prg.Length; i++)
					{
						triggers[i].ForceProgress(block.prg[i]);
					}
					fsm.AssignThreadFromLoad(block.node);
				}
			}

			foreach (LevelGameSaveContainer.QuestData block in data)
			{
				if (block.typ != (int)GameEvent.EventType.FSM)
				{
					// Quests are not created here, so a saved quest must already be in the list,
					// added through InitializeQuest. Otherwise it is logged and skipped.
					GameEventQuest quest = this.FindQuestWithName(block.qst);
					if (quest == null)
					{
						Debug.Log("Quest named " + block.qst + " not found!");
						continue;
					}
					List<GameEventTrigger> triggers = quest.QuestTriggers;
					for (int i = 0; i < triggers.Count && i < block.prg.Length; i++)
					{
						triggers[i].ForceProgress(block.prg[i]);
					}
				}
			}
		}

		/// <summary>
		/// A linear search that returns the first quest with a matching name, or null.
		/// </summary>
		private GameEventQuest FindQuestWithName(string name)
		{
			for (int i = 0; i < this._quests.Count; i++)
			{
				if (this._quests[i].QuestName == name)
				{
					return this._quests[i];
				}
			}
			return null;
		}

		private GameEventFSM FindFSMEventWithName(string name)
		{
			for (int i = 0; i < this._fsmEvents.Count; i++)
			{
				if (this._fsmEvents[i].Name == name)
				{
					return this._fsmEvents[i];
				}
			}
			return null;
		}
		#endregion

		/// <summary>
		/// A serializable name and type pair with one value field per kind. The type value selects
		/// which value field applies.
		/// </summary>
		[Serializable]
		public struct FSMDebugParam
		{
			public enum Type
			{
				Invalid,
				String,
				Number,
				Object,
				Bool,
				Vector
			}
			public string name;
			public Type type;
			public float floatParam;
			public string stringParam;
			public Vector3 vectorParam;
			public UnityEngine.Object objectParam;
		}
	}
}
