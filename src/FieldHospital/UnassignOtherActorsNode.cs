using System.Collections.Generic;
using System.Collections;
using System;
using Base;
using Base.SaveLoad;
using static Base.GameData;
using Base.Assets;
using Base.Core;
using Base.Events;

namespace FieldHospital
{
    public class UnassignOtherActorsNode : FSM.ActionNode
    {
        public UnassignOtherActorsNode(FSM.NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var buildingName = this.GetLinkedString("building");
            var selectedActorsObj = this.GetLinkedObject("actors") as List<ActorHuman>;
            var selectedNamesObj = this.GetLinkedObject("actorsNames") as List<string>;
            var toUnassignCount = (int)this.GetLinkedNumber("toUnassignCount");
            var playerHuman = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            var workerBuilding = playerHuman.Actors.FindBuilding("staff_lodging");
            var buildingSlotsFromTeam = ObjectPool.GetFromGenericPool<List<Actor>>();
            playerHuman.Actors.GetAllActorsAssignedToBuilding(ref buildingSlotsFromTeam, buildingName);
            foreach (var buildingSlotFromTeam in buildingSlotsFromTeam)
            {
                var worker = buildingSlotFromTeam.GetSideData<ActorSideDataWorker>();
                if (worker == null)
                {
                    continue;
                }
                bool exclude = false;

                if (selectedActorsObj != null)
                {
                    exclude = selectedActorsObj.Contains(buildingSlotFromTeam as ActorHuman);
                }
                else if (selectedNamesObj != null)
                {
                    var buildingSlotActorHuman = buildingSlotFromTeam as ActorHuman;
                    var buildingSlotName = buildingSlotActorHuman.FirstName + " " + buildingSlotActorHuman.LastName;
                    exclude = selectedNamesObj.Contains(buildingSlotName);
                }
                else if (toUnassignCount == 0)
                {
                    break;
                }

                if (!exclude)
                {
                    worker.AssignBuilding("staff_lodging", true);
                    toUnassignCount--;
                }
            }

            ObjectPool.ReturnToGenericPool(buildingSlotsFromTeam);

            End();
        }

#if UNITY_EDITOR
    private static string EditorType { get { return "FSM.ActionNodeEditor"; } }
    private static List<KeyValuePair<string, Type>> InConnectors
    {
        get
        {
            return new List<KeyValuePair<string, Type>>()
        {
            new KeyValuePair<string, Type>("building", typeof(string)),
            new KeyValuePair<string, Type>("actors", typeof(IList)),
            new KeyValuePair<string, Type>("actorsNames", typeof(IList)),
            new KeyValuePair<string, Type>("toUnassignCount", typeof(int)),
        };
        }
    }
#endif
    }
}
