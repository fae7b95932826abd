/*
 * Sends a linked squad either on a scouting mission from the player's scout tent or to a
 * global-map location, ends at once, and later raises OnReachedDestination or OnCancel when a
 * matching scouting event arrives. Begin saves the squad and all its inputs, so OnGameLoaded can
 * rebuild the quest and its event subscriptions after a load, and OnGameSave has nothing to write.
 * The scouting events are global, so each handler compares the event's last parameters with the
 * saved squad, mission, region or segment and ignores the rest. A task type of "Mission" picks the
 * mission path, and any other value takes the location path.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class SendScoutTeamToNode : ActionNode, IEventNode
    {
        public SendScoutTeamToNode(NodeData data) : base(data)
        {

        }

        /// <summary>
        /// Restores what Begin set up from the values it saved. For a mission, the quest is
        /// unlocked again and marked as started before its finish and cancel handlers are
        /// reattached; otherwise only the location handlers are reattached.
        /// </summary>
        public void OnGameLoaded()
        {
            Load(out string missionName, "missionName");
            Load(out string missionDesc, "missionDesc");
            Load(out string taskType, "taskType");
            Load(out string region, "region");
            Load(out string segment, "segment");
            Load(out float waitTime, "waitTime");

            if (taskType == "Mission")
            {
                GlobalMapManager.UnlockMission(new GlobalMapManager.ScoutingQuest(missionName, missionName, missionDesc, 1, false, region, segment, waitTime));
                GlobalMapManager.MarkMissionAsStarted(missionName);
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnMissionCancel, this, OnCancel);
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnFinish, this, OnFinish);
            }
            else
            {
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLootingCancelActor, this, OnCancel);
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLocationReached, this, OnReachedDestination);
            }
        }

        public void OnGameSave()
        {
        }

        protected override void CreateEvents()
        {
            base.CreateEvents();

            // Registers the two outputs that the handlers raise later through RaiseEvent, after
            // Begin has already ended.
            _events["OnReachedDestination"] = new List<Action>();
            _events["OnCancel"] = new List<Action>();
        }

        public override void Begin()
        {
            base.Begin();

            ActorHuman squad = GetLinkedObject("squad") as ActorHuman;

            string taskType = GetLinkedString("taskType");
            string region = GetLinkedString("region");
            string segment = GetLinkedString("segment");
            string missionName = GetLinkedString("missionName");
            string missionDesc = GetLinkedString("missionDesc");
            float waitTime = GetLinkedNumber("waitTime");
            bool cancelBlocked = GetLinkedFlag("cancelBlocked");

            // Inputs are saved before any check so the handlers and OnGameLoaded can read them
            // back; the squad is saved without a key and is read by the keyless Load calls below.
            Save(squad);
            Save(missionName, "missionName");
            Save(missionDesc, "missionDesc");
            Save(taskType, "taskType");
            Save(region, "region");
            Save(segment, "segment");
            Save(waitTime, "waitTime");

            if (taskType == "Mission")
            {
                // Mission dispatch needs player 0's scout tent, scout side data on the squad and a
                // dummy destination for the segment's parent region. If any of these is missing,
                // the node ends without subscribing, so neither output is ever raised.
                ActorBuilding scoutTent = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuilding("scout_tent");
                if (scoutTent == null)
                {
                    End();
                    return;
                }
                if (squad.GetSideData<ActorSideDataScout>() == null)
                {
                    End();
                    return;
                }
                if (GlobalMapManager.GetDummyDestinationForMission(GlobalMapManager.FindSegment(region, segment).ParentRegion.name) == null)
                {
                    End();
                    return;
                }

                // The quest is unlocked before the tent's behaviour is checked, so it stays
                // unlocked even when the squad is not sent.
                GlobalMapManager.UnlockMission(new GlobalMapManager.ScoutingQuest(missionName, missionName, missionDesc, 1, false, region, segment, waitTime));

                // Only a tent currently running AIBehaviourScoutingLoop can dispatch the squad;
                // cancelBlocked is passed through unchanged.
                if (scoutTent.CurrentBehaviour is not AIBehaviourScoutingLoop behaviour)
                {
                    End();
                    return;
                }
                behaviour.SendToMission(missionName, squad, cancelBlocked);

                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnFinish, this, OnFinish);
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnMissionCancel, this, OnCancel);
            }
            else
            {
                // waitTime is truncated to an int here, so 2.7 becomes 2, while the mission path
                // passes the float as read.
                GlobalMapManager.SendToLocation(region, segment, squad, missionName, (int)waitTime, cancelBlocked);

                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLootingCancelActor, this, OnCancel);
                NodeThread.Current.SubscribeToEvent(Events.Gameplay.Scouting.OnLocationReached, this, OnReachedDestination);
            }

            // The node ends right after dispatch; results arrive later through the subscribed
            // handlers.
            End();
        }

        private void OnFinish()
        {
            Load(out string mission, "missionName");
            // Finish events for other missions are ignored. On a match, both mission subscriptions
            // are dropped so the output fires once, and a finished mission reports through the
            // same OnReachedDestination output as a reached location.
            if (Events.Gameplay.Scouting.OnFinish.lastParam != mission)
            {
                return;
            }

            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnMissionCancel, (Node)this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnFinish, (Node)this);

            RaiseEvent("OnReachedDestination");
        }


        private void OnCancel()
        {
            // The cancel must concern this node's squad and, depending on the saved task type,
            // either its mission name or its region and segment. For example, a looting cancel for
            // the same squad at another segment returns without doing anything.
            Load(out ActorHuman actor);

            Load(out string taskType, "taskType");
            if (taskType == "Mission")
            {
                Load(out string missionName, "missionName");
                if (Events.Gameplay.Scouting.OnMissionCancel.lastParam2 != actor || Events.Gameplay.Scouting.OnMissionCancel.lastParam1 != missionName)
                {
                    return;
                }

                NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnMissionCancel, (Node)this);
                NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnFinish, (Node)this);
            }
            else
            {
                Load(out string region, "region");
                Load(out string segment, "segment");

                if (Events.Gameplay.Scouting.OnLootingCancelActor.lastParam3 != actor || Events.Gameplay.Scouting.OnLootingCancelActor.lastParam2 != segment || Events.Gameplay.Scouting.OnLootingCancelActor.lastParam1 != region)
                {
                    return;
                }

                NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnLootingCancelActor, (Node)this);
                NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnLocationReached, (Node)this);
            }

            RaiseEvent("OnCancel");
        }

        private void OnReachedDestination()
        {
            Load(out ActorHuman actor);
            // Matches on the squad alone, because this event carries only the actor.
            if (Events.Gameplay.Scouting.OnLocationReached.lastParam != actor)
            {
                return;
            }

            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnLootingCancelActor, (Node)this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Gameplay.Scouting.OnLocationReached, (Node)this);

            RaiseEvent("OnReachedDestination");
        }

        /// <summary>
        /// Ignores name and returns the squad saved by Begin.
        /// </summary>
        public override object GetObject(string name = "")
        {
            Load(out ActorHuman actor);
            return actor;
        }
    }
}
