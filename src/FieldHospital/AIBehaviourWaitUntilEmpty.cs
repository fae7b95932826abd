/*
 * Keeps an actor waiting until its holder contains no patients. If the holder is already empty
 * when the loop starts, the behaviour completes at once.
 */
using System;

namespace FieldHospital
{
	public class AIBehaviourWaitUntillEmpty : AIBehaviour
	{
		public override BehaviourType Type
		{
			get
			{
				return BehaviourType.WaitUntillEmpty;
			}
		}

		private Actor Actor
		{
			get
			{
				return this.actors[0];
			}
		}

		private ActorHolder Holder
		{
			get
			{
				return this.Actor.Holder;
			}
		}

		public AIBehaviourWaitUntillEmpty()
		{
			this.AddPart(new AIBehaviourWaitUntillEmpty.Part_WaitingLoop());
		}

		protected override bool OnFire()
		{
			// Cannot start for an actor that has no holder.
			return !(this.Holder == null);
		}

		protected override void OnDispose()
		{
		}

		private int CountPatientsInside()
		{
			// Counts patient-type slots with every other filter left empty.
			return this.Holder.CountActorsInside("", SlotType.Patient, false, "", 0f, false, "", "");
		}

		private class Part_WaitingLoop : AIBehaviour.Part<AIBehaviourWaitUntillEmpty>
		{
			public override void Fire()
			{
				base.Fire();
				if (base.Behaviour.CountPatientsInside() == 0)
				{
					base.AutoComplete = true;
					return;
				}
			}

			public override bool IsFinished()
			{
				return base.Behaviour.CountPatientsInside() == 0;
			}

			public override void RareUpdate()
			{
			}

			public override void Update()
			{
			}
		}
	}
}
