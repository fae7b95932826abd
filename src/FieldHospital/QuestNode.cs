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
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("charMood", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("mood", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("Icon", typeof(Sprite)));
				list.Add(new KeyValuePair<string, Type>("timer", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("soundEvent", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("triggerDelay", typeof(float)));
				list.Add(new KeyValuePair<string, Type>("hidden", typeof(bool)));
				list.Add(new KeyValuePair<string, Type>("mainQuest", typeof(bool)));
				list.Add(new KeyValuePair<string, Type>("location", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("descriptionLockit", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("rewardLockit", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("successDescLockit", typeof(string)));
				list.Add(new KeyValuePair<string, Type>("conditions", typeof(object)));
				list.Add(new KeyValuePair<string, Type>("failConditions", typeof(object)));
				list.Add(new KeyValuePair<string, Type>("telegraphOrder", typeof(bool)));
				return list;
			}
		}

		private static List<KeyValuePair<string, Type>> OutConnectors
		{
			get
			{
				List<KeyValuePair<string, Type>> list = new List<KeyValuePair<string, Type>>();
				list.Add(new KeyValuePair<string, Type>("onWindowClose", typeof(Action)));
				list.Add(new KeyValuePair<string, Type>("success", typeof(Action)));
				list.Add(new KeyValuePair<string, Type>("fail", typeof(Action)));
				list.Add(new KeyValuePair<string, Type>("afterQuest", typeof(Action)));
				return list;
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


			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Quest.OnTelegraphOrder, this);
			End();
		}

		private void CreateQuestData()
		{
			list.Clear();
			failList.Clear();
			questRawData.questName = base.Name;
			string linkedString = this.GetLinkedString("charMood");
			string linkedString2 = this.GetLinkedString("mood");
			string valueToTranslate;
			CharacterMoodHolder.GetCharacterMoodData(linkedString, linkedString2, true, out questRawData.characterArt, out valueToTranslate);
			questRawData.icon = base.GetLinkedObject("Icon") as Sprite;
			questRawData.questTimer = (int)this.GetLinkedNumber("timer");
			questRawData.soundEvent = this.GetLinkedString("soundEvent");
			questRawData.triggerDelay = (int)this.GetLinkedNumber("triggerDelay");
			questRawData.hidden = this.GetFlag("hidden");
			questRawData.mainQuest = this.GetFlag("mainQuest");
			questRawData.location = this.GetLinkedString("location");
			questRawData.descriptionLockit = this.GetLinkedString("descriptionLockit");
			questRawData.rewardLockit = this.GetLinkedString("rewardLockit");
			questRawData.successDescLockit = this.GetLinkedString("successDescLockit");
			object linkedObject = GetLinkedObject("conditions");
			if (linkedObject is List<object>)
			{
				List<object> list = linkedObject as List<object>;
				for (int i = 0; i < list.Count; i++)
				{
					this.list.Add(list[i] as TriggerNode);
				}
			}
			else
			{
				TriggerNode triggerNode = linkedObject as TriggerNode;
				if (triggerNode != null)
				{
					this.list.Add(triggerNode);
				}
			}
			questRawData.conditions = this.list;
			object linkedObject2 = GetLinkedObject("failConditions");
			if (linkedObject2 is List<object>)
			{
				List<object> list2 = linkedObject2 as List<object>;
				for (int i = 0; i < list2.Count; i++)
				{
					failList.Add(list2[i] as TriggerNode);
				}
			}
			else
			{
				TriggerNode triggerNode2 = linkedObject2 as TriggerNode;
				if (triggerNode2 != null)
				{
					failList.Add(triggerNode2);
				}
			}
			questRawData.failConditions = failList;
		}

		private void OnQuestHUDClose()
		{
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Quest.OnCloseQuestHUD, this);
			RaiseEvent("onWindowClose");
		}

		private void OnQuestCompleted()
		{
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
			CreateQuestData();
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Quest.OnNodeComplete, this, OnQuestCompleted);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Quest.OnNodeFail, this, OnQuestFailed);
			GameFlowManager.InitializeQuest(questRawData);
		}
	}
}
