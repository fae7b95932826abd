/*
 * Value node that searches players' "poi" buildings for one whose object name matches "poiName"
 * and, when one is given, whose side-data IDKey matches "poiID". It returns either the POI side
 * data or, on the "poiBuilding" output, the building that owns it. With no match, both outputs are
 * null.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace FieldHospital
{
    public class FindPOINode : FSM.ValueNodeBase
    {
        public FindPOINode(FSM.NodeData data) : base(data) { }

        public override object GetObject(string name = "") 
        {
            int owner = (int)GetLinkedNumber("owner");
            string poiName = GetLinkedString("poiName");
            string poiID = GetLinkedString("poiID");

            ActorSideDataPOI poi = null;

            for (int i = 0; i < Base.PlayersManager.PlayersCount; i++)
            {
                // Owner 0 searches every player. Any other owner is one-based, so owner 2 checks
                // only index 1.
                if (owner != 0 && owner - 1 != i) continue;

                PlayerGameAgent player = Base.PlayersManager.GetPlayerAgent(i) as PlayerGameAgent;
                if (player == null) continue;

                // The scratch list comes from a shared pool and goes back after each player, so it
                // must not be kept past this loop.
                List<ActorBuilding> list = Base.ObjectPool.GetFromGenericPool<List<ActorBuilding>>();

                player.Actors.GetAllBuildings(ref list, "poi");

                for (int b = 0; b < list.Count; b++)
                {
                    if (list[b].name != poiName) continue;

                    ActorSideDataPOI examine_poi = list[b].GetSideData<ActorSideDataPOI>();

                    // A null or empty poiID accepts the first building whose name matches.
                    if (!string.IsNullOrEmpty(poiID) && examine_poi.IDKey != poiID) continue;

                    poi = examine_poi;
                    break;
                }

                Base.ObjectPool.ReturnToGenericPool(list);

                // The first match wins, and later players aren't searched.
                if (poi != null) break;

            }

            // The requested output name picks what is returned. Every other name, including the
            // default empty one, gets the side data.
            if(name == "poiBuilding" && poi != null)
            {
                return poi.Actor as ActorBuilding;
            }

            return poi;
        }

        static string EditorType { get { return "FSM.ValueNodeEditorBase"; } }
        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("poiName", typeof(string)));
                res.Add(new KeyValuePair<string, Type>("poiID", typeof(string)));
                res.Add(new KeyValuePair<string, Type>("owner", typeof(float)));
                return res;
            }
        }
        static List<KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var res = new List<KeyValuePair<string, Type>>();
                res.Add(new KeyValuePair<string, Type>("poi", typeof(ActorSideDataPOI)));
                res.Add(new KeyValuePair<string, Type>("poiBuilding", typeof(ActorBuilding)));
                return res;
            }
        }
        static bool EditorOnly { get { return true; } }

    }
}
