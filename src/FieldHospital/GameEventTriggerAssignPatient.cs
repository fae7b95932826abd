/*
 * Counts patients handled in the admission tent. A decided fate with ready_for_operation set
 * counts one step. So does a death not caused by disposal when to_be_disabled is above zero.
 * CheckPatient applies the VIP filter, the admission-tent location and the lock flag before either
 * path counts.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace FieldHospital
{
    public class GameEventTriggerAssignPatient : GameEventTrigger
    {
        private bool    onlyVIP;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.AssignPatient;

        protected override void InitializeInner(ITriggerSource source)
        {
            onlyVIP = source.GetBool("onlyVIP");

            Events.Actors.States.OnDeath += OnActorDeath;
            Events.Gameplay.Wounded.OnActorFateDecided += OnActorFateDecided;
        }

        public override void Dispose()
        {
            Events.Actors.States.OnDeath -= OnActorDeath;
            Events.Gameplay.Wounded.OnActorFateDecided -= OnActorFateDecided;
            base.Dispose();
        }

        private void OnActorDeath(Actor actor, bool disposed)
        {
            // Deaths caused by disposal don't count.
            if(disposed)
                return;

            if(!(actor is ActorHuman human))
                return;

            if(!CheckPatient(human))
                return;

            if(human.GetParam("to_be_disabled") > 0)
                ChangeProgress(1);
        }

        private void OnActorFateDecided(ActorHuman human)
        {
            if(!CheckPatient(human))
                return;

            // Any nonzero value, within float tolerance, counts as ready.
            if(!Mathf.Approximately(human.GetParam("ready_for_operation"), 0))
            {
                ChangeProgress(1);
                // Marks the human so CheckPatient rejects later events for them, preventing a
                // double count. The death path does not set this mark.
                human.SetParamModifier("lockedTriggerAssigment", 1);
            }
        }

        private bool CheckPatient(ActorHuman human)
        {
            if(onlyVIP && human.GetParam("vip") < 1)
                return false;

            // The flag is stored on the human, so once any AssignPatient trigger counts a patient,
            // every such trigger skips them.
            if(human.GetParam("lockedTriggerAssigment") == 1)
                return false;

            // Not in admission tent
            if(!(human.ActorContaining is ActorBuilding building) || !building.IsType("admission_tent"))
                return false;

            return true;
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("count", typeof(int)));
                list.Add(new KeyValuePair<string, Type>("onlyVIP", typeof(bool)));
                return list;
            }
        }
    }
}
