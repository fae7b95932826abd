/*
 * Keeps an actor waiting until its holder contains at least a threshold number of actors. The
 * threshold is taken from the first struct parameter when the loop starts, and it is saved and
 * loaded.
 */
using System;

namespace FieldHospital
{
	public class AIBehaviourWaitUntilNotEmpty : AIBehaviour
	{
		public override BehaviourType Type
		{
			get
			{
				return BehaviourType.WaitUntilNotEmpty;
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

		private int CountConsideredNotEmpty { get; set; }

		public AIBehaviourWaitUntilNotEmpty()
		{
			this.AddPart(new AIBehaviourWaitUntilNotEmpty.Part_WaitingLoop());
		}

		protected override bool OnFire()
		{
			if (this.Holder == null)
			{
				return false;
			}
			if (!Base.GameSave.LoadPending)
			{
				// The value 1 is only a default. Part_WaitingLoop.Fire replaces it with
				// structParams[0].
				this.CountConsideredNotEmpty = 1;
			}
			return true;
		}

		protected override void OnDispose()
		{
		}

		protected override void GetCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			// The threshold is saved under the key CountConsideredFull, and that key must match
			// the load code below.
			container["CountConsideredFull"] = this.CountConsideredNotEmpty.ToString();
		}

		protected override void ApplyCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			this.CountConsideredNotEmpty = int.Parse(container["CountConsideredFull"]);
		}

		private class Part_WaitingLoop : AIBehaviour.Part<AIBehaviourWaitUntilNotEmpty>
		{
			public override void Fire()
			{
				base.Fire();
				base.Behaviour.CountConsideredNotEmpty = base.Behaviour.structParams[0].Int;
				// With a threshold of 3, two actors inside keep it waiting and a third ends it. If
				// the count is already reached here, the behaviour completes at once.
				if (base.Behaviour.Holder.ActorsInsideCount >= base.Behaviour.CountConsideredNotEmpty)
				{
					base.AutoComplete = true;
					return;
				}
			}

			public override bool IsFinished()
			{
				return base.Behaviour.Holder.ActorsInsideCount >= base.Behaviour.CountConsideredNotEmpty;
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
