/*
 * Editor-only value node that returns, as an object, the building room a player owns under a given
 * name. The player is chosen by the "owner" input, truncated to an int, and the lookup goes
 * through that player's actor collection. The result is declared on the "output" connector as an
 * ActorBuilding.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace FieldHospital
{
		public class FindBuildingNode : FSM.ValueNodeBase
		{
			public FindBuildingNode(FSM.NodeData data) : base(data) { }

    public override object GetObject(string name = "")
    {
        string building = GetLinkedString("building");
        string sceneName = GetLinkedString("sceneName");
        int owner = (int)GetLinkedNumber("owner");

        PlayerGameAgent player = Base.PlayersManager.GetPlayerAgent(owner) as PlayerGameAgent;

        // Whatever FindBuildingRoom returns is handed back unchanged. The name argument given to
        // GetObject doesn't choose between outputs here.
        return player.Actors.FindBuildingRoom(building);
    }

    			static bool EditorOnly { get { return true; } }

    static string EditorType => "FSM.ValueNodeEditorBase"; 
			static List<KeyValuePair<string,System.Type>> InConnectors { get { 
				            var res = new List<KeyValuePair<string,System.Type>>();
				            res.Add(new KeyValuePair<string,System.Type>("building", typeof(string)));
				            res.Add(new KeyValuePair<string,System.Type>("sceneName", typeof(string)));
				            res.Add(new KeyValuePair<string,System.Type>("owner", typeof(float)));
				            return res; 
				        } }
        
			static List<KeyValuePair<string,System.Type>> OutConnectors { get { 
				            var res = new List<KeyValuePair<string,System.Type>>();
                                            res.Add(new KeyValuePair<string,System.Type>("output", typeof(ActorBuilding)));
				            return res; 
				        } }
			static bool SimpleConnectors { get { return true; } }

		}
}
