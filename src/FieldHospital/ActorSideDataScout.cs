/*
 * Tracks a scout leader's mission id, its current and target map segments and a count of squad
 * members who have arrived, and saves them to a string dictionary. Purchased personnel with the
 * scout member job and this leader's short name as LeaderName raise ArrivedMembers, and owner
 * assignment resets all counters. SetTargetSegment must come before OnArriveToSegment, which
 * copies the target into the current segment before raising the location-reached event.
 */
using Base;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using static FieldHospital.AIBehaviour;
using static FieldHospital.GlobalMapManager;

namespace FieldHospital
{
    public class ActorSideDataScout : ActorSideData
    {
        public string CurrentMission { get; private set; }
        public GlobalMapRegionSegment CurrentSegment { get; private set; }
        public GlobalMapRegionSegment TargetSegment { get; private set; }
        public bool Uncancellable { get; set; }

        private ActorHuman Human => actor as ActorHuman;
        protected override void Awake()
        {
            base.Awake();
            // Only human actors listen for purchases; OnDestroy removes the handler either way,
            // which does nothing for a C# event that was never subscribed.
            if (Human)
            {
                Events.Gameplay.Train.OnPersonelActorBought += OnPersonelBought;
            }
        }

        private void OnDestroy()
        {
            Events.Gameplay.Train.OnPersonelActorBought -= OnPersonelBought;
        }

        private void OnPersonelBought(ActorHuman newHuman, int track)
        {
            if (newHuman.IsJob("scout_member") && newHuman.GetStringParam("LeaderName") == Human.ToStringShort())
            {
                // Reads the current value and writes it back plus one as a modifier.
                var count = (int)Human.GetParam("ArrivedMembers");
                actor.SetParamModifier("ArrivedMembers", count + 1);
            }
        }

        public override void OnActorOwnerAssigned()
        {
            actor.SetParamModifier("ScoutsCount", 0);
            actor.SetParamModifier("AwaitingCount", GameData.Etc.scouting.base_scout_count_int);
            actor.SetParamModifier("ArrivedMembers", 0);
            actor.SetParamModifier("DogsCount", 0);
        }

        public void SetTargetSegment(GlobalMapRegionSegment segment)
        {
            TargetSegment = segment;
        }

        public void OnArriveToSegment()
        {
            CurrentSegment = TargetSegment;
            // CurrentSegment is updated first, so listeners see the new location.
            Events.Gameplay.Scouting.OnLocationReached.Invoke(actor);
        }
        
        public void SetCurrentMission(ScoutingQuest quest)
        {
            CurrentMission = quest.id;
        }

        public void RemoveCurrentMission()
        {
            // An empty string means no mission, and Serialize omits the key then.
            CurrentMission = "";
        }

        public override void Serialize(ref Dictionary<string, string> buffor)
        {
            base.Serialize(ref buffor);
            if (TargetSegment)
            {
                // Stored as "region@segment"; Deserialize splits on the same character.
                buffor["Target"] = TargetSegment.ParentRegion.name + '@' + TargetSegment.name;
            }
            if (CurrentSegment)
            {
                buffor["Current"] = CurrentSegment.ParentRegion.name + '@' + CurrentSegment.name;
            }
            if (CurrentMission != "")
            {
                buffor["CurrentMission"] = CurrentMission;
            }
            if (Uncancellable)
            {
                buffor["Uncancellable"] = "true";
            }
        }

        public override void Deserialize(StringStringPair[] data)
        {
            base.Deserialize(data);
            for (int i = 0; i < data.Length; i++)
            {
                // CurrentMission is taken only when the value contains no '@'; Uncancellable is
                // set by the key's presence alone, whatever its value; Target and Current need
                // exactly one '@'. Other keys are left to the base class.
                var split = data[i].value.Split('@');
                if (split.Length == 1 && data[i].key == "CurrentMission")
                {
                    CurrentMission = split[0];
                }
                else if (data[i].key == "Uncancellable")
                {
                    Uncancellable = true;
                }
                else if(split.Length == 2)
                {
                    if (data[i].key == "Target")
                    {
                        TargetSegment = GlobalMapManager.FindSegment(split[0], split[1]);
                    }
                    else if (data[i].key == "Current")
                    {
                        CurrentSegment = GlobalMapManager.FindSegment(split[0], split[1]);
                    }
                }
            }
        }
    }
}
