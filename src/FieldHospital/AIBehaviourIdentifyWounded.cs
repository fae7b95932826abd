/*
 * Times one actor identifying a target's wound, as a Progress value running from 0 to 1 over
 * wound_identify.time_int units of TimeFlowDeltaTime. Part_Identify adds to Progress each frame
 * and finishes at 1. OnFire stops early if the target has no healable state. Disposal marks the
 * wound identified and raises the identify and task-completed events. A loaded game keeps its
 * saved Progress instead of resetting it.
 */
namespace FieldHospital
{
	public class AIBehaviourIdentifyWounded : AIBehaviour
	{
		private int totalTime;
		public override BehaviourType Type => BehaviourType.IdentifyWounded;
		public override int ListingPriority => -1000;
		public float Progress { get; private set; }

		private ActorHuman Identifier => actors[0] as ActorHuman;
		private ActorHuman Wounded => targets[0] as ActorHuman;

		public AIBehaviourIdentifyWounded() => AddPart(new Part_Identify());

		protected override bool OnFire()
		{
			if(!Base.GameSave.LoadPending)
				Progress = 0;

			// make sure still required
			if(Wounded.GetFirstHealableState() == null)
				return false;

			totalTime = Base.GameData.Etc.wound_identify.time_int;
			return true;
		}

		protected override void OnDispose()
		{
			// mark the wound as identified
			Wounded.SetParamModifier("wound_identified", 1f);

			// send an event
			Events.Gameplay.Wounded.OnIdentify.Invoke(Wounded);
			Events.Gameplay.Workers.OnTaskCompleted.Invoke(Wounded, "identifyWound", null);
		}

		/// <summary>
		/// With a time_int of 120, each frame adds TimeFlowDeltaTime / 120, so 120 units of time
		/// flow finish the task. The debug cheat makes it 60 times faster.
		/// </summary>
		private void IncreaseProgress()
		{
			// calculate how long = 1 frame
			float time = DayTimeController.TimeFlowDeltaTime / totalTime;

			// used for debug purposes
			if(Base.DebugConsole.GetCheat("stayawhileandlisten") > 0)
				time *= 60;

			// increase progress
			Progress += time;
		}

		protected override void GetCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
		{
			base.GetCustomSerializationData(container);
			container["Progress"] = Base.SerializationHelper.SerializeFloat(Progress);
		}

		protected override void ApplyCustomSerializationData(System.Collections.Generic.Dictionary<string, string> container)
		{
			/// READ OTHER DATA FIRST
			base.ApplyCustomSerializationData(container);

			// The indexer throws KeyNotFoundException if the save has no "Progress" entry.
			Progress = Base.SerializationHelper.DeserializeFloat(container["Progress"]);
		}

		private class Part_Identify : Part<AIBehaviourIdentifyWounded>
		{
			public override void Fire() => base.Fire();
			public override bool IsFinished() => Behaviour.Progress >= 1;
			public override void RareUpdate() { }
			public override void Update() => Behaviour.IncreaseProgress();
		}
	}
}
