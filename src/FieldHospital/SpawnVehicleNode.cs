/*
 * Spawns one vehicle for a chosen player at a named event position and hands it to later nodes.
 * Begin resolves the linked inputs, creates the vehicle with the given job, adjusts the point onto
 * the navigation mesh for the actor's area mask, then places and orients it there; the actor is
 * stored in the node thread under the node's Name, where GetObject reads it back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FSM;
using Base;

namespace FieldHospital
{
    public class SpawnVehicleNode : ActionNode
    {
        public SpawnVehicleNode(NodeData data) : base(data) { }

        public override void Begin()
        {
            base.Begin();

            var index = (int)GetLinkedNumber("owner");
            var posKey = GetLinkedString("position");
            var vehicleKey = GetLinkedString("vehicle");
            var job = GetLinkedString("job");

            // When the position has no transform no vehicle is created, but End still runs.
            var tr = EventPosition.GetPosition(posKey).transform;

            if (tr)
            {
                var player = PlayersManager.GetPlayerAgent(index) as PlayerGameAgent;

                var actor = player.Actors.CreateVehicle(vehicleKey, job);

                var p = tr.position;

                // SamplePosition adjusts p in place, and Warp and MoveTo then both use the
                // adjusted point.
                NavigationConfig.Current.SamplePosition(ref p, actor.Movement.AreaMask);

                actor.Warp(p);

                actor.MoveTo(p, 0);
                // Faces along the marker's forward axis.
                actor.LookAt(p + tr.rotation * Vector3.forward);

                NodeThread.Current.SetObject(Name, actor);
            }

            End();
        }

        /// <summary>
        /// Only the name actor returns the stored vehicle; other names go to the base node.
        /// </summary>
        public override object GetObject(string name = "")
        {
            if (name == "actor")
                return NodeThread.Current.GetObject(Name);

            return base.GetObject(name);
        }

        private static string EditorType => "FSM.ActionNodeEditor";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("owner", typeof(float)),
            new KeyValuePair<string, Type>("position", typeof(string)),
            new KeyValuePair<string, Type>("vehicle", typeof(string)),
            new KeyValuePair<string, Type>("job", typeof(string)),
        };

        private static List<KeyValuePair<string, Type>> OutConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("actor", typeof(Actor)),
        };

        private static bool EditorOnly => true;
    }
}
