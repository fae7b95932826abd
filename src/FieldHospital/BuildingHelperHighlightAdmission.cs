/*
 * Picks which wounded patients count toward the admission highlight, and when enough are waiting
 * to show it. Candidates are player 0's wounded with a healable state who are either being carried
 * to a surgical ward or are inside a building compatible with an admission tent.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace FieldHospital;

public class BuildingHelperHighlightAdmission : BuildingHelperHighlightBase
{
  protected override void FetchActors(List<ActorHuman> actors)
  {
    foreach (ActorHuman actor in (PlayersManager.GetPlayerAgent(0) as PlayerHuman).WoundedActors.Container)
    {
      if (actor.GetFirstHealableState() != null)
      {
        AIBehaviourCarry currentBehaviour = actor.GetCurrentBehaviour<AIBehaviourCarry>(false);
        // Patients carried to the surgical ward are added wherever they are; all others must be in
        // an admission-tent building.
        if (currentBehaviour == null || (UnityEngine.Object) currentBehaviour.CarryDestination == (UnityEngine.Object) null || !currentBehaviour.CarryDestination.IsType("hospital_surgical_ward"))
        {
          ActorBuilding actorContaining = actor.ActorContaining as ActorBuilding;
          if ((UnityEngine.Object) actorContaining == (UnityEngine.Object) null || !ActorBuilding.IsTypeCompatible(actorContaining.Type, "admission_tent"))
            continue;
        }
        actors.Add(actor);
      }
    }
  }

  protected override int CountWaitingPatients(List<ActorHuman> actors)
  {
    bool hasUrgentPatient = false;
    int waitingPatients = 0;
    foreach (ActorHuman actor in actors)
    {
      if ((int) actor.GetParam("ready_for_operation") == 0)
      {
        ++waitingPatients;
        bool foundUrgentPatient = hasUrgentPatient || actor.GetFirstHealableState().GetStatusDataRaw() < 3;
        hasUrgentPatient = foundUrgentPatient;
      }
    }
    // Returns the waiting count only if some patient has a status below 3 or the waiting patients
    // fill at least 30% of capacity: 3 of 10 qualifies, while 2 of 10 gives 0.
    return hasUrgentPatient || (float) waitingPatients / (float) this.TotalCapacity >= 0.3f ? waitingPatients : 0;
  }
}
