/*
 * Flow node that stores the linked toggle in the first player's metadata under ReactionsBlocked.
 * The value is inverted: true writes 0 (reactions not blocked) and false writes 1. The node then
 * ends at once.
 */
using System.Collections.Generic;
using FSM;
using Base;

namespace FieldHospital {
public class ToggleUnitReactionsNode : ActionNode
{
    public ToggleUnitReactionsNode(NodeData data) : base(data) { }

    public override void Begin()
    {
        base.Begin();

        var flag = GetLinkedFlag("toggle");
        
        var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
        
        // Save for future
        player.Metadata["ReactionsBlocked"] = flag ? 0 : 1;

        End();
    }

    private static string EditorType => "FSM.ActionNodeEditor";
    private static List<KeyValuePair<string, System.Type>> InConnectors => new List<KeyValuePair<string, System.Type>>()
    {
        new("toggle", typeof(bool))
    };
}

}
