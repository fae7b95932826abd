/*
 * Graph action node that adds a named trait to the actor wired into its "actor" input and then
 * finishes at once. The static members declare the editor type, the trait popup and the input
 * connectors whose names Begin reads.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace FieldHospital
{
    public class AddTraitToUnitNode : FSM.ActionNode
    {
        public AddTraitToUnitNode(FSM.NodeData data) : base(data) { }

        public override void Begin()
        {
            base.Begin();

            ActorHuman unit = GetLinkedObject("actor") as ActorHuman;
            string trait = GetLinkedString("trait");

             // Nothing is added when the linked object is missing or isn't an ActorHuman.
             if (unit) unit.AddTrait(trait);

            // The node ends in the same call that began it.
            End();
        }

        static string[] PredefinedPopupArray => Base.GameData.Traits.Keys;
        static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        static List<KeyValuePair<string, Type>> InConnectors { get {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("actor", typeof(ActorHuman)));
                res.Add(new KeyValuePair<string, Type>("trait", typeof(string)));
                return res;
            } }
        static bool SimpleConnectors { get { return true; } }
    }
}
