/*
 * Action node that places a pooled quest bubble over a building or event position and relays the
 * bubble's click and close events as its own outputs. Begin spawns the bubble and ends at once.
 * The bubble stays linked through event subscriptions until it closes or the Remove input fires.
 * The bubble handle, icon name, active flag and remaining timer are kept in the node's default
 * storage slots, so a loaded game can spawn the bubble again.
 */
using Base;
using Base.Events;
using FSM;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
	public class SpawnBubbleNode : ActionNode, IEventNode
	{
		private static string EditorType => "FSM.ActionNodeEditor";

		private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("Remove", typeof(Action)),
			new KeyValuePair<string, Type>("Location", typeof(string)),
			new KeyValuePair<string, Type>("building", typeof(string)),
			new KeyValuePair<string, Type>("Icon", typeof(Sprite)),
			new KeyValuePair<string, Type>("Duration", typeof(float)),
			new KeyValuePair<string, Type>("Persistent", typeof(bool))
		};

		private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>
		{
			new KeyValuePair<string, Type>("OnClick", typeof(Action)),
			new KeyValuePair<string, Type>("OnRemove", typeof(Action))
		};

		public SpawnBubbleNode(NodeData data)
			: base(data)
		{
		}

		protected override void CreateActions()
		{
			base.CreateActions();
			_actions["Remove"] = Remove;
		}

		protected override void CreateEvents()
		{
			base.CreateEvents();
			_events["OnClick"] = new List<Action>();
			_events["OnRemove"] = new List<Action>();
		}

		public override void Begin()
		{
			base.Begin();
			CreateBubble();
			End();
		}

		private void CreateBubble(float timerOverride = -1f)
		{
			Sprite sprite = GetLinkedObject("Icon") as Sprite;
			string building = GetLinkedString("building");
			string location = GetLinkedString("Location");
			// A negative override means the linked Duration is used. OnGameLoaded passes the saved
			// remaining timer instead.
			float duration = ((timerOverride < 0f) ? GetLinkedNumber("Duration") : timerOverride);
			bool persistent = GetLinkedFlag("Persistent");
			PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			object objectSpawnForPlace = null;
			// A non-empty building name replaces Location. The name is looked up first as a
			// building, then as an EventPosition, and if neither is found no bubble is spawned.
			if (!string.IsNullOrEmpty(building))
			{
				location = building;
			}
			objectSpawnForPlace = player.Actors.FindBuilding(location);
			if (objectSpawnForPlace == null)
			{
				objectSpawnForPlace = EventPosition.GetPosition(location);
				if (objectSpawnForPlace == null)
				{
					Debug.LogError("Linked object is not EventPosition even ActorBuilding");
					return;
				}
			}
			// Without a linked sprite, the icon is restored from the name saved earlier. With one,
			// its name is saved so a reload can find the icon again.
			if (!sprite)
			{
				Load(out string iconName);
				if (!string.IsNullOrEmpty(iconName))
				{
					sprite = IconContainer.FindIcon(iconName);
				}
				if (sprite == null)
				{
					Debug.LogError("Liked object is not a sprite!");
				}
			}
			else
			{
				Save(sprite.name);
			}
			SpawnBubble(objectSpawnForPlace, duration, sprite, persistent);
		}

		private void SpawnBubble(object objectSpawnForPlace, float duration, Sprite icon, bool persistent)
		{
			PoolableObject fromPool = ObjectPool.GetFromPool("HUD_BubbleQuest");
			BubbleQuestHandle component = fromPool.GetComponent<BubbleQuestHandle>();
			component.Initialize(fromPool, duration, icon, persistent, objectSpawnForPlace);
			Save(component);
			// The flag marks the bubble as active, and Remove acts only while it is set.
			SaveFlag(value: true);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Bubble.OnClickBubble, this, OnClick);
			NodeThread.Current.SubscribeToEvent(Events.Gameplay.Bubble.OnCloseBubble, this, OnRemove);
		}

		private void OnClick()
		{
			Load<BubbleQuestHandle>(out var value);
			// These events are shared by all bubbles, so only calls whose parameter is this node's
			// handle are handled.
			if (!(value == null) && !(Events.Gameplay.Bubble.OnClickBubble.lastParam != value))
			{
				RaiseEvent("OnClick");
			}
		}

		private void OnRemove()
		{
			Load<BubbleQuestHandle>(out var value);
			if (!(value == null) && !(Events.Gameplay.Bubble.OnCloseBubble.lastParam != value))
			{
				RaiseEvent("OnRemove");
				// After a matching close, the node unsubscribes and clears the active flag.
				ProcessEndBubble();
			}
		}

		private void Remove()
		{
			LoadFlag(out var value);
			if (value)
			{
				OnRemove();
				Load<BubbleQuestHandle>(out var bubble);
				// The close is announced with this node's handle as the parameter.
				Events.Gameplay.Bubble.OnCloseBubble.Invoke(bubble);
			}
		}

		public void OnGameSave()
		{
			Load<BubbleQuestHandle>(out var value);
			// The bubble's timer goes into the default float slot, which OnGameLoaded passes to
			// CreateBubble as the duration.
			Save(value.timer);
		}

		public void OnGameLoaded()
		{
			Load(out float value);
			CreateBubble(value);
		}

		private void ProcessEndBubble()
		{
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Bubble.OnClickBubble, this);
			NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Bubble.OnCloseBubble, this);
			SaveFlag(value: false);
		}
	}
}
