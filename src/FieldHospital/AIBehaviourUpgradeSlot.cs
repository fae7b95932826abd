/*
 * Upgrades a holder slot in three parts. A child behaviour claims the slot in parameters[0] for
 * the engineer, progress then ticks up until it reaches 1000 per mille, and a second child
 * behaviour leaves the holder. Whenever the behaviour is disposed, it writes the upgrade name set
 * by InitializeData into the slot and raises the slot upgrade event.
 */
using System;

namespace FieldHospital
{
	public class AIBehaviourUpgradeSlot : AIBehaviour
	{
		public override BehaviourType Type
		{
			get
			{
				return BehaviourType.UpgradeSlot;
			}
		}

		private ActorHuman Engineer
		{
			get
			{
				return this.actors[0] as ActorHuman;
			}
		}

		private ActorBuilding Building
		{
			get
			{
				return this.sideTargets[0] as ActorBuilding;
			}
		}

		private string upgrade;

		private float maxProgress;

		private float progress;

		private HolderSlot slot
		{
			get
			{
				return this.parameters[0] as HolderSlot;
			}
		}

		/// <summary>
		/// Gives progress in per mille of maxProgress, for example progress 250 of 500 gives 500.
		/// The loop part finishes at 1000.
		/// </summary>
		private int PromileProgress
		{
			get
			{
				return (int)(1000f * this.progress / this.maxProgress);
			}
		}

		public AIBehaviourUpgradeSlot()
		{
			this.AddPart(new AIBehaviour.Part_ChildBehaviour(BehaviourType.ClaimSlotInHolder));
			this.AddPart(new AIBehaviourUpgradeSlot.Part2_UpgradeLop());
			this.AddPart(new AIBehaviour.Part_ChildBehaviour(BehaviourType.LeaveEnterHolder));
		}

		public void InitializeData(string upgrade)
		{
			this.upgrade = upgrade;
		}

		protected override bool OnFire()
		{
			return true;
		}

		protected override void OnDispose()
		{
			this.slot.SetContents(this.upgrade);
			Events.ActorsHolder.Slot.OnUpgrade.Invoke(this.upgrade);
		}

		/// <summary>
		/// Every child part runs on the engineer. Only child id 0, the slot claim, also receives
		/// the building and the slot.
		/// </summary>
		protected override bool GetActorForChildPart(int id, ref System.Collections.Generic.List<Actor> actors)
		{
			actors.Add(this.Engineer);
			return true;
		}

		protected override bool GetSideActorForChildPart(int id, ref System.Collections.Generic.List<Actor> sidetargets)
		{
			if (id == 0)
			{
				sidetargets.Add(this.Building);
			}
			return true;
		}

		protected override bool GetParametersForChildPart(int id, ref System.Collections.Generic.List<object> parameters)
		{
			if (id == 0)
			{
				parameters.Add(this.slot);
			}
			return true;
		}

		/// <summary>
		/// Each RareUpdate adds 200000 times the time-flow delta to progress.
		/// </summary>
		private void TickUpgrade()
		{
			float progressTick = 1000f * DayTimeController.TimeFlowDeltaTime;
			progressTick *= 200f;
			this.progress += progressTick;
		}

		private class Part2_UpgradeLop : AIBehaviour.Part<AIBehaviourUpgradeSlot>
		{
			public override void Fire()
			{
				base.Fire();
			}

			public override bool IsFinished()
			{
				return base.Behaviour.PromileProgress >= 1000;
			}

			public override void RareUpdate()
			{
				base.Behaviour.TickUpgrade();
			}

			public override void Update()
			{
			}
		}
	}
}
