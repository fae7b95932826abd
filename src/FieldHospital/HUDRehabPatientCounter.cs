/*
 * Rehab-tent variant of the slot counter. It counts the actors already in the configured slot
 * kinds, adds unhealthy or rehab actors still walking toward a rehab tent, and compares the sum
 * with the holder's free Patient slots. The result is written as used/max and turns red when used
 * is over max.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class HUDRehabPatientCounter : HUDSlotCounter
	{
		protected override void RefreshAssignableSlots()
		{
			if (PlayersManager.PlayersCount <= 0)
			{
				return;
			}
			if (!(bool)player)
			{
				player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			}

			List<SlotType> tempSlots = ObjectPool.GetFromGenericPool<List<SlotType>>();
			this.CheckSlotsToCount(tempSlots, this.holderTypeToConsider);
			
			int currentSlotsCount = 0;
			foreach (SlotType slotType in tempSlots)
			{
				// Unlike the base class, no job or state filter is passed; the sixth argument is
				// true where the base passes its unhealthy-or-rehab setting.
				currentSlotsCount += base.Building.Holder.CountActorsInside(string.Empty, slotType, false, string.Empty, 0f, true, "", "");
			}
			
			ObjectPool.ReturnToGenericPool<List<SlotType>>(tempSlots);

			int visitorsComing = 0;
			List<Actor> tempActors = ObjectPool.GetFromGenericPool<List<Actor>>();
			player.Actors.GetAllActorsWithBehaviour(ref tempActors, BehaviourType.LeaveEnterHolder);
			foreach (Actor currentActor in tempActors)
			{
				ActorHuman actorHuman = currentActor as ActorHuman;
				
				// Only actors outside any container count here, so none is counted again on top of
				// the slot count.
				if (actorHuman == null || !actorHuman.UnhealthyOrInRehab || actorHuman.ActorContaining != null)
				{
					continue;
				}
				
				AIBehaviourLeaveEnterHolder behaviourLeaveEnterHolder = currentActor.CurrentBehaviour as AIBehaviourLeaveEnterHolder;
				if(behaviourLeaveEnterHolder == null || behaviourLeaveEnterHolder.Building == null || !behaviourLeaveEnterHolder.Building.IsType("rehab_tent"))
				{
					continue;
				}
				
				// Any rehab tent counts as a valid target, not only this building.
				++visitorsComing;
			}
			
			ObjectPool.ReturnToGenericPool<List<Actor>>(tempActors);

			int currentlyUsedSlotsCount		= currentSlotsCount + visitorsComing;
			int maxSlotsToUse				= base.Building.Holder.GetAvailableSlotsCount(string.Empty, false, SlotType.Patient, 0, true);
			// E.g. 3 inside plus 2 arriving gives 5; with 4 Patient slots the text turns red, and
			// with 5 it goes back to its original colour.
			if (currentlyUsedSlotsCount > maxSlotsToUse)
			{
				slotCounter.color = UnityEngine.Color.red;
			}
			else if(slotCounter.color != originalCounterColor)
			{
				slotCounter.color = originalCounterColor;
			}
			TextUtility.FillIntToStringBuilder(counterBuilder, currentlyUsedSlotsCount, 0, 1, false, ' ');
			if (maxSlotsToUse == int.MaxValue)
			{
				// An unlimited maximum blanks everything from the slash on, leaving only the used
				// count.
				for (int i = 2; i < counterBuilder.Length; i++)
				{
					counterBuilder[i] = ' ';
				}
			}
			else
			{
				TextUtility.FillIntToStringBuilder(counterBuilder, maxSlotsToUse, 3, 4, false, ' ');
			}
			slotCounter.SetText(counterBuilder);
		}
	}
}
