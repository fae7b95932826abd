/*
 * Spawns one human actor for player 0 from the node's linked inputs and places it at a named event
 * position. Begin creates the actor first, then looks up the position. If the position is found,
 * Begin applies each non-empty modifier input, moves the actor there and saves it. If it is not
 * found, Begin logs an error and kills the actor. Either way the node ends at once, and GetObject
 * hands back whatever actor was saved.
 */
using System;
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class SpawnActorSpecificAtPosNode : ActionNode
    {
        #region Editor config
        private static string EditorType => "FSM.ActionNodeEditor";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>()
        {
            new KeyValuePair<string, Type>("jobTier", typeof(string)), 
            new KeyValuePair<string, Type>("name", typeof(string)), 
            new KeyValuePair<string, Type>("surname", typeof(string)), 
            new KeyValuePair<string, Type>("pos", typeof(string)), 
            new KeyValuePair<string, Type>("age", typeof(float)), 
            new KeyValuePair<string, Type>("face", typeof(Sprite)), 
            new KeyValuePair<string, Type>("description", typeof(string)), 
            new KeyValuePair<string, Type>("additionalInfo", typeof(string)), 
        };

        private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>()
        {
            new KeyValuePair<string, Type>("actor", typeof(Actor)),
        };

        private static Type ExpandableInputType => typeof(string);
        private static int ExpandableInputsInitialCount => 0;
        private static string ExpandableInputPopup => "actorModifier";
        #endregion

        /// <summary>
        /// Number of expandable modifier inputs, read from the node data key "Count"; Begin reads
        /// exactly this many PARAM entries.
        /// </summary>
        private int _count;
        
        public SpawnActorSpecificAtPosNode(NodeData data) : base(data)
        {
            _count = data.GetInt("Count");
        }

        public override void Begin()
        {
            base.Begin();

            string jobName = GetLinkedString("jobTier");
            string name = GetLinkedString("name");
            string surname = GetLinkedString("surname");
            float age = GetLinkedNumber("age");
            // The "as" cast gives null when the linked object is not a Sprite, so the actor is
            // then created without a face.
            Sprite face = this.GetLinkedObject("face") as Sprite;
            string description = GetLinkedString("description");
            string pos = GetLinkedString("pos");

            // The actor exists before the position is checked, which is why the failure branch has
            // to kill it.
            ActorHuman actor = PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.CreateActor(jobName, name, surname, face, description, ActorHuman.Race.Unknown);
            Transform idleBuilding = EventPosition.GetPosition(pos)?.transform;
            if (idleBuilding)
            {
                for (int i = 0; i < _count; i++)
                {
                    // Only indexes below _count are read, so a count of 0 applies no modifiers.
                    string modifier = GetLinkedString(PARAM[i]);
                    if (!String.IsNullOrEmpty(modifier))
                    {
                        // Each non-empty modifier is applied with a fixed value of 1; a name
                        // linked twice is simply set twice.
                        actor.SetParamModifier(modifier, 1f);    
                    }
                }
                
                Vector3 position = idleBuilding.position;
                // The point is passed by ref so the navigation sample can move it onto an area the
                // actor's mask allows, searching within 30 units.
                NavigationConfig.Current.SamplePosition(ref position, actor.Movement.AreaMask, 30f);
                actor.Warp(position);
                // Warp and MoveTo use the same point, so the actor arrives with no travel and
                // stays put instead of keeping an older destination.
                actor.MoveTo(position, 0f);
                // Faces the actor along the building's forward axis by looking one unit ahead of
                // it.
                actor.LookAt(position + idleBuilding.rotation * Vector3.forward);
                Save(actor);
            }
            else
            {
                Debug.LogError($"Node {this.Name} failed to create actor {jobName} as no idle building with available space was found");
                actor.KillActor();
            }
            // End runs on both branches, so the node never stays active after Begin.
            this.End();
        }

        public override object GetObject(string name = "")
        {
            // The name argument is ignored; every output request returns the single saved actor.
            Load(out Actor actor);
            return actor;
        }
    }
}
