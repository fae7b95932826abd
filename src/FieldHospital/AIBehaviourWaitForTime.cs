/*
 * Makes the actor wait a number of in-game minutes. The one looping part adds elapsed time on each
 * RareUpdate while the actors are back on the behaviour, and finishes once timeWaited reaches
 * WaitTimeInMinutes. Both values are saved and restored.
 */
using System;
using Base;

namespace FieldHospital
{
	public class AIBehaviourWaitForTime : AIBehaviour
	{
		public override BehaviourType Type
		{
			get
			{
				return BehaviourType.WaitForTime;
			}
		}

		public int WaitTimeInMinutes;

		private float timeWaited;

		/// <summary>
		/// Truncates toward zero, for example 60 - 12.5 gives 47.
		/// </summary>
		public int RemainingTime
		{
			get
			{
				return (int)((float)this.WaitTimeInMinutes - this.timeWaited);
			}
		}

		public float TimeWaited
		{
			get
			{
				return this.timeWaited;
			}
		}

		public AIBehaviourWaitForTime()
		{
			this.AddPart(new AIBehaviourWaitForTime.Part_WaitingLoop());
		}

		protected override bool OnFire()
		{
			if (!Base.GameSave.LoadPending)
			{
				// A fresh start always resets the wait to 60 minutes, starting from -0.1, so a
				// value set on WaitTimeInMinutes beforehand is overwritten. When a load is
				// pending, the deserialized values are kept instead.
				this.timeWaited = -0.1f;
				this.WaitTimeInMinutes = 60;
			}
			return true;
		}

		protected override void OnDispose()
		{
			this.timeWaited = -0.1f;
		}

		protected override void GetCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			container["TimeWaited"] = SerializationHelper.SerializeFloat(this.timeWaited);
			container["TotalTime"] = this.WaitTimeInMinutes.ToString();
		}

		protected override void ApplyCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
		{
			base.ApplyCustomSerializationData(container);
			this.timeWaited = SerializationHelper.DeserializeFloat(container["TimeWaited"]);
			this.WaitTimeInMinutes = int.Parse(container["TotalTime"]);
		}

		private class Part_WaitingLoop : AIBehaviour.Part<AIBehaviourWaitForTime>
		{
			public override void Fire()
			{
				base.Fire();
			}

			public override bool IsFinished()
			{
				return base.Behaviour.timeWaited >= (float)base.Behaviour.WaitTimeInMinutes;
			}

			public override void RareUpdate()
			{
				if (!base.ActorsBackToBehaviour)
				{
					return;
				}
				// TimeFlow divided by 60 is added on each RareUpdate, so 60 TimeFlow units count
				// as one minute.
				base.Behaviour.timeWaited += DayTimeController.TimeFlow / 60f;
			}

			public override void Update()
			{
			}
		}
	}
}
