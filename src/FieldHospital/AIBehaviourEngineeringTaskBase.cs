/*
 * Base for engineer upgrade tasks. The building is the first side target, the worker is the first
 * actor and the room is the first parameter. Progress and remaining minutes come from the room for
 * the subclass's TaskType.
 */
using System;
using Base;
using UnityEngine;

namespace FieldHospital
{
	public abstract class AIBehaviourEngineeringTaskBase : AIBehaviour
	{
		public abstract string TaskType { get; }

		public ActorBuilding Building => sideTargets.Count > 0 ? (sideTargets[0] as ActorBuilding) : null;

		public ActorHuman Worker => actors.Count > 0 ? (actors[0] as ActorHuman) : null;

		protected AIBehaviourEngineeringTaskBase()
		{
		}

		public BuildingRoom Room => parameters[0] as BuildingRoom;

		public virtual float Progress => Room.GetUpgradeProgressPercent(TaskType);

		public virtual int TimeRemaining => Room.GetUpgradeRemainingTimeInMinutes(TaskType);

		public void TryProcessArrivalVO()
		{
			// Plays the arrival sound and resets VO_AssignmentChanged to 0, unless the param is
			// exactly 2.
			if ((int)Worker.GetParam("VO_AssignmentChanged") != 2)
			{
				Worker.SetParamModifier("VO_AssignmentChanged", 0f);
				SceneAudioManager.Play2DSound("FB_Engineer_ArriveUpgrade");
			}
		}
	}
}
