/*
 * Each rare update sets the actor's nurse_hp_depletion_resistance to 100 × the owning building's
 * room-scaled at_hp_slow, multiplied by (1 − overflow_penalty) once per actor in an overflow slot.
 * When ready_for_operation is -1 it sets 0 instead. For example, slow 0.5, penalty 0.1 and two
 * overflow actors give 40.5.
 */
using System.Collections.Generic;
using Base;
using static Base.GameData;

namespace FieldHospital
{
	public class ActorStateNurse : ActorStateEffect
	{
		public override string Type => "nurse";

		protected override void OnDispose()
		{
		}

		protected override void OnFire(List<string> parameters)
		{
		}

		protected override void OnRareUpdate(int count)
		{
			ActorBuilding actorBuilding = State.Owner as ActorBuilding;
			float hpSlowdown = ((Actor.GetParam("ready_for_operation") == -1f) ? 0f : actorBuilding.GetParamWithRoomMultiplicative("at_hp_slow"));
			float overflowMultiplier = 1f;
			int overflowCount = actorBuilding.Holder.CountActorsInside(null, SlotType.HolderCapacityOverflow);
			for (int i = 0; i < overflowCount; i++)
			{
				overflowMultiplier *= 1f - Etc.admission_modifiers.overflow_penalty_float;
			}
			Actor.SetParamModifier("nurse_hp_depletion_resistance", 100f * hpSlowdown * overflowMultiplier);
		}
	}
}
