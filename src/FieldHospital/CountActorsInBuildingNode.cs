/*
 * Value node that reports how many actors are inside a building's holder, as a float on its
 * "count" output. The "building" input may be the building itself or one of its side-data objects,
 * and anything else yields 0.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace FieldHospital
{
    public class CountActorsInBuildingNode : FSM.ValueNodeBase
    {
        public CountActorsInBuildingNode(FSM.NodeData data) : base(data) { }

        public override float GetNumber(string name = "")
        {
            UnityEngine.Object building = GetLinkedObject("building") as UnityEngine.Object;
            // The building case is tried first and reads the building's own Holder directly.
            ActorBuilding buildingAsActorBuilding = building as ActorBuilding;
            if (buildingAsActorBuilding != null)
            {
                return buildingAsActorBuilding.Holder.ActorsInsideCount;
            }
            // Side data is followed back to its owning actor, whose Holder is counted instead. For
            // example, side data of a building holding 3 actors also returns 3.
            ActorSideData sideData = building as ActorSideData;
            if (sideData != null)
            {
                return sideData.Actor.Holder.ActorsInsideCount;
            }
            return 0;
        }

        static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        static List<KeyValuePair<string, Type>> InConnectors { get {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("building", typeof(UnityEngine.Object)));
                return res;
            } }
        static List<KeyValuePair<string, Type>> OutConnectors { get {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("count", typeof(float)));
                return res;
            } }
        static bool SimpleConnectors { get { return true; } }

    }
}
