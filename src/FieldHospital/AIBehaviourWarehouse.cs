/*
 * Keeps a running log of resource changes for the local player and raises an on-screen prompt when
 * a change crosses a threshold. Once fired, it listens for resources being created, bought and
 * spent. Each nonzero change is first checked against player 0's current amount and cap, then
 * appended to ResourceEvents; purchases are also appended to TrainResourceEvents. Both logs are
 * saved to and restored from the save dictionary as a count plus indexed entries.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital {
	public class AIBehaviourWarehouse : AIBehaviour, ICommunicateCallback {
		/// <summary>
		/// Signed changes in arrival order: creations and purchases are positive and spending is
		/// negative. Zero changes are never recorded.
		/// </summary>
		public List<ResourceEvent> ResourceEvents;
		public List<ResourceEvent> TrainResourceEvents;

		public AIBehaviourWarehouse() {
			ResourceEvents = new List<ResourceEvent>();
			TrainResourceEvents = new List<ResourceEvent>();
			AddPart(new Part_Warehouse());
		}

		public void OnCallback(string marker) {
		}

		/// <summary>
		/// Holds the prompt built by CommunicateChange. It is set before OnIssue is invoked with
		/// this object, so a listener reading Param sees the prompt for the current change.
		/// </summary>
		public CallbackParam Param { get; private set; }

		public override BehaviourType Type {
			get { return BehaviourType.Warehouse; }
		}

		protected override bool OnFire() {
			Events.Gameplay.Train.OnResourceBought.Subscribe(OnResourceBought);
			Events.Gameplay.Workers.OnResourceCreated.Subscribe(OnResourceCreated);
			Events.Gameplay.Resources.OnResourceSpent.Subscribe(OnResourceSpent);
			return true;
		}

		protected override void OnDispose() {
			Events.Gameplay.Train.OnResourceBought.Unsubscribe(OnResourceBought);
			Events.Gameplay.Workers.OnResourceCreated.Unsubscribe(OnResourceCreated);
			Events.Gameplay.Resources.OnResourceSpent.Unsubscribe(OnResourceSpent);
		}

		private void OnResourceCreated(string resource, int count) {
			ChangeResource(resource, count);
		}

		/// <summary>
		/// A purchase counts both as a general change and as a train change; track is not used.
		/// </summary>
		private void OnResourceBought(string resource, int count, int track) {
			ChangeResource(resource, count);
			ChangeTrainResource(resource, count);
		}

		private void OnResourceSpent(string resource, int count) {
			ChangeResource(resource, -count);
		}

		private void ChangeResource(string resource, int value) {
			if (value == 0) {
				return;
			}

			CommunicateChange(resource, value);
			ResourceEvents.Add(new ResourceEvent(resource, value));
		}

		/// <summary>
		/// Compares the amount before and after the change with the cap and with a tenth of the
		/// cap, checking in order for cap reached, zero, then low threshold; only the first match
		/// is prompted. Example with cap 50 and threshold 5: 48 + 5 = 53 crosses the cap; 6 − 2 = 4
		/// drops below the threshold; 6 − 6 = 0 reports zero, not the threshold. Reaching exactly
		/// 50 prompts nothing, because after must exceed the cap.
		/// </summary>
		private void CommunicateChange(string resource, int value) {
			var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

			int cap = (int)player.Resources.GetCurrentCap(resource);
			int before = (int)player.Resources[resource];
			int after = (int)player.Resources[resource] + value;
			int capThreshold = (int)((float)cap * 0.1f);

			var type = CommunicateType.Generic;
			if (before < cap && after > cap) {
				type = CommunicateType.ResourceCapReached;
			} else if (after <= 0) {
				type = CommunicateType.ResourceEqualTo0;
			} else if (before > capThreshold && after < capThreshold) {
				type = CommunicateType.ResourceFallsBelowCap;
			}

			if (type == CommunicateType.Generic) {
				return;
			}

			Param = CallbackParamBuilder.Prepare.PromptCenter(type
				, new[] { GameData.Lang[resource], resource })
			.Create();
			Base.Events.Generic.Communicate.OnIssue.Invoke(this);
		}

		private void ChangeTrainResource(string resource, int value) {
			if (value == 0) {
				return;
			}

			TrainResourceEvents.Add(new ResourceEvent(resource, value));
		}

		protected override void GetCustomSerializationData(Dictionary<string, string> container) {
			base.GetCustomSerializationData(container);

			container["ResourceEventCount"] = ResourceEvents.Count.ToString();
			for (int i = 0; i < ResourceEvents.Count; ++i) {
				container[$"ResourceEvent{i}"] = ResourceEvents[i].ToSerializableString();
			}

			container["TrainResourceEventCount"] = TrainResourceEvents.Count.ToString();
			for (int i = 0; i < TrainResourceEvents.Count; ++i) {
				container[$"TrainResourceEvent{i}"] = TrainResourceEvents[i].ToSerializableString();
			}
		}

		/// <summary>
		/// Appends to whatever the lists already hold. It expects the count keys written by
		/// GetCustomSerializationData and one entry for each index below each count.
		/// </summary>
		protected override void ApplyCustomSerializationData(Dictionary<string, string> container) {
			base.ApplyCustomSerializationData(container);

			{
				int count = int.Parse(container["ResourceEventCount"]);
				for (int i = 0; i < count; ++i) {
					ResourceEvents.Add(new ResourceEvent(container[$"ResourceEvent{i}"]));
				}
			}

			{
				int count = int.Parse(container["TrainResourceEventCount"]);
				for (int i = 0; i < count; ++i) {
					TrainResourceEvents.Add(new ResourceEvent(container[$"TrainResourceEvent{i}"]));
				}
			}
		}

		/// <summary>
		/// Reports itself as never finished and does nothing on updates, so the behaviour's work
		/// happens only in its event handlers.
		/// </summary>
		private class Part_Warehouse : Part<AIBehaviourWarehouse> {
			public override bool IsFinished() {
				return false;
			}

			public override void RareUpdate() {}

			public override void Update() {}
		}
	}
}
