/*
 * Fills the nurse list for the rehab view: first nurses already in this building's worker slots,
 * then the player's other nurses that are in neither a surgical ward nor this building.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital;

public class RehabActorsToAssign : MonoBehaviour, IActorProvider<ActorHuman>
{
	private HUDRehabView rehabView;

	private void Awake()
	{
		rehabView = GetComponentInParent<HUDRehabView>();
	}

	public void Populate(List<ActorHuman> actors)
	{
		List<ActorHuman> fromGenericPool = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
		PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.GetAllActorsWithJob("nurse", ref fromGenericPool);
		// Nurses working here go in first, so they lead the list.
		rehabView.Building.Holder.FetchActorsInsideWithJob("nurse", ref actors, SlotType.Worker, false);
		for (int i = 0; i < fromGenericPool.Count; i++)
		{
			ActorHuman actorHuman = fromGenericPool[i];
			// Skips nurses already added from this building's worker slots, so nobody appears
			// twice.
			if (actors.Contains(actorHuman))
			{
				continue;
			}
			ActorBuilding actorBuilding = actorHuman.ActorContaining as ActorBuilding;
			// Nurses in a "hospital_surgical_ward" building, or anywhere else inside this
			// building, are left out.
			if (!(bool)actorBuilding || !actorBuilding.IsType("hospital_surgical_ward"))
			{
				if (!(actorHuman.ActorContaining == rehabView.Building))
				{
					actors.Add(actorHuman);
				}
			}
		}
		ObjectPool.ReturnToGenericPool(fromGenericPool);
	}
}
