/*
 * Turns a node's linked inputs into a quest and forwards the quest's outcome to the graph. Begin
 * either builds the quest at once or, when telegraphOrder is set and a TelegraphLineOrder exists,
 * waits for its OnTelegraphOrder event first. CreateQuest fills questRawData, subscribes to
 * completion, failure and HUD-close events, hands the data to GameFlowManager and ends the node;
 * the outputs are raised later by those handlers. After a load, OnGameLoaded rebuilds the data and
 * registers the completion and failure handlers again.
 */
using System;
using System.Collections.Generic;
using Base;
using Base.Events;
using FSM;
using UnityEngine;

namespace FieldHospital
{
	public class QuestNode : ActionNode, IEventNode
	{
		private GameEventQuest.QuestRawData questRawData;
		/// <summary>
		/// Collected TriggerNode conditions; the same list objects are reused, cleared on each
		/// build and assigned to questRawData.
		/// </summary>
		private List<TriggerNode> list;
		private List<TriggerNode> failList;

		private static string EditorType
		{
			get
			{
				return "FSM.ActionNodeEditor";
			}
		}

		private static List<KeyValuePair<string, Type>> InConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> connectors = new List<KeyValuePair<string, Type>>();
				connectors.Add(new KeyValuePair<string, Type>("charMood", typeof(string)));
				connectors.Add(new KeyValuePair<string, Type>("mood", typeof(string)));
				connectors.Add(new KeyValuePair<string, Type>("Icon", typeof(Sprite)));
				connectors.Add(new KeyValuePair<string, Type>("timer", typeof(float)));
				connectors.Add(new KeyValuePair<string, Type>("soundEvent", typeof(string)));
				connectors.Add(new KeyValuePair<string, Type>("triggerDelay", typeof(float)));
				connectors.Add(new KeyValuePair<string, Type>("hidden", typeof(bool)));
				connectors.Add(new KeyValuePair<string, Type>("mainQuest", typeof(bool)));
				connectors.Add(new KeyValuePair<string, Type>("location", typeof(string)));
				connectors.Add(new KeyValuePair<string, Type>("descriptionLockit", typeof(string)));
				connectors.Add(new KeyValuePair<string, Type>("rewardLockit", typeof(string)));
				connectors.Add(new KeyValuePair<string, Type>("successDescLockit", typeof(string)));
				connectors.Add(new KeyValuePair<string, Type>("conditions", typeof(object)));
				connectors.Add(new KeyValuePair<string, Type>("failConditions", typeof(object)));
				connectors.Add(new KeyValuePair<string, Type>("telegraphOrder", typeof(bool)));
				return connectors;
			}
		}

		private static List<KeyValuePair<string, Type>> OutConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> connectors = new List<KeyValuePair<string, Type>>();
				connectors.Add(new KeyValuePair<string, Type>("onWindowClose", typeof(Action)));
				connectors.Add(new KeyValuePair<string, Type>("success", typeof(Action)));
				connectors.Add(new KeyValuePair<string, Type>("fail", typeof(Action)));
				connectors.Add(new KeyValuePair<string, Type>("afterQuest", typeof(Action)));
				return connectors;
			}
		}

		public QuestNode(NodeData data)
			: base(data)
		{
			questRawData = new GameEventQuest.QuestRawData();
			list = new List<TriggerNode>();
			failList = new List<TriggerNode>();
		}

		public override void Dispose()
		{
			base.Dispose();
			list.Clear();
			failList.Clear();
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			_events["onWindowClose"] = new List<Action>();
			_events["success"] = new List<Action>();
			_events["fail"] = new List<Action>();
			_events["afterQuest"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			list.Clear();
			failList.Clear();
			if (GetFlag("telegraphOrder") && MonoSingleton<TelegraphLineOrder>.Instance != null)
			{
				// No parameter of this event is checked, so its next raise from any source calls
				// CreateQuest.
				NodeThread.Current.SubscribeToEvent(Events.Gameplay.Quest.OnTelegraphOrder, this, CreateQuest);
				MonoSingleton<TelegraphLineOrder>.Instance.Trigger(ParentName);
			}
			else
			{
				CreateQuest();
			}
		}

		private void CreateQuest()
		{
			CreateQuestData();
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Quest.OnNodeComplete, this, OnQuestCompleted);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Quest.OnNodeFail, this, OnQuestFailed);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Quest.OnCloseQuestHUD, this, OnQuestHUDClose);

			GameFlowManager.InitializeQuest(questRawData);


			// Removes the telegraph listener so a later OnTelegraphOrder does not build the quest
			// a second time; on the direct path Begin registered nothing.
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Quest.OnTelegraphOrder, this);
			End();
		}

		private void CreateQuestData()
		{
			list.Clear();
			failList.Clear();
			// The quest is named after the node, and OnQuestCompleted and OnQuestFailed match
			// event parameters against this same Name.
			questRawData.questName = base.Name;
			string charMood = this.GetLinkedString("charMood");
			string mood = this.GetLinkedString("mood");
			string valueToTranslate;
			// The translatable text returned alongside the art is not used.
			CharacterMoodHolder.GetCharacterMoodData(charMood, mood, true, out questRawData.characterArt, out valueToTranslate);
			questRawData.icon = base.GetLinkedObject("Icon") as Sprite;
			// Casting truncates toward zero: a linked timer of 2.9 becomes 2, and -0.5 becomes 0.
			questRawData.questTimer = (int)this.GetLinkedNumber("timer");
			questRawData.soundEvent = this.GetLinkedString("soundEvent");
			questRawData.triggerDelay = (int)this.GetLinkedNumber("triggerDelay");
			questRawData.hidden = this.GetFlag("hidden");
			questRawData.mainQuest = this.GetFlag("mainQuest");
			questRawData.location = this.GetLinkedString("location");
			questRawData.descriptionLockit = this.GetLinkedString("descriptionLockit");
			questRawData.rewardLockit = this.GetLinkedString("rewardLockit");
			questRawData.successDescLockit = this.GetLinkedString("successDescLockit");
			object conditions = GetLinkedObject("conditions");
			// The conditions input accepts either a list or a single TriggerNode; anything else
			// leaves the list empty. In the list case every element is added, so an element that
			// is not a TriggerNode goes in as null.
			if (conditions is List<object>)
			{
				List<object> conditionList = conditions as List<object>;
				for (int i = 0; i < conditionList.Count; i++)
				{
					this.list.Add(conditionList[i] as TriggerNode);
				}
			}
			else
			{
				TriggerNode conditionNode = conditions as TriggerNode;
				if (conditionNode != null)
				{
					this.list.Add(conditionNode);
				}
			}
			questRawData.conditions = this.list;
			object failConditions = GetLinkedObject("failConditions");
			// Fail conditions accept the same two shapes as the conditions above.
			if (failConditions is List<object>)
			{
				List<object> failConditionList = failConditions as List<object>;
				for (int i = 0; i < failConditionList.Count; i++)
				{
					failList.Add(failConditionList[i] as TriggerNode);
				}
			}
			else
			{
				TriggerNode failConditionNode = failConditions as TriggerNode;
				if (failConditionNode != null)
				{
					failList.Add(failConditionNode);
				}
			}
			questRawData.failConditions = failList;
		}

		private void OnQuestHUDClose()
		{
			// Not filtered by quest name: the first HUD close after CreateQuest raises
			// onWindowClose, and this handler then removes itself.
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Quest.OnCloseQuestHUD, this);
			RaiseEvent("onWindowClose");
		}

		private void OnQuestCompleted()
		{
			// Completion and failure events carry a quest name, so only the one matching this
			// node's Name is handled.
			if (Events.Gameplay.Quest.OnNodeComplete.lastParam != base.Name)
			{
				return;
			}
			RaiseEvent("success");
			ProcessQuestFinish();
		}

		private void OnQuestFailed()
		{
			if (Events.Gameplay.Quest.OnNodeFail.lastParam != base.Name)
			{
				return;
			}
			RaiseEvent("fail");
			ProcessQuestFinish();
		}

		/// <summary>
		/// Runs after success or fail has been raised, so afterQuest follows the outcome output;
		/// the three quest listeners are removed first.
		/// </summary>
		private void ProcessQuestFinish()
		{
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Quest.OnNodeComplete, this);
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Quest.OnNodeFail, this);
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Quest.OnCloseQuestHUD, this);
			RaiseEvent("afterQuest");
		}

		public void OnGameSave()
		{
		}

		public void OnGameLoaded()
		{
			// Unlike CreateQuest, this neither ends the node nor registers the HUD-close handler;
			// only completion and failure are listened for again.
			CreateQuestData();
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Quest.OnNodeComplete, this, OnQuestCompleted);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Quest.OnNodeFail, this, OnQuestFailed);
			GameFlowManager.InitializeQuest(questRawData);
		}
	}
}
