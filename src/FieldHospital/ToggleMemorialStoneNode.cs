/*
 * Flow node that stores the linked toggle in the first player's metadata under MemorialUnlocked,
 * writing 1 for true and 0 for false, and then ends at once. The value persists in metadata after
 * the node finishes.
 */
using System.Collections.Generic;
using FSM;
using Base;

namespace FieldHospital {
public class ToggleMemorialStoneNode : ActionNode
{
    public ToggleMemorialStoneNode(NodeData data) : base(data) { }

    public override void Begin()
    {
        base.Begin();

        var flag = GetLinkedFlag("toggle");
        
        var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
        
        // Save for future
        player.Metadata["MemorialUnlocked"] = flag ? 1 : 0;

        End();
    }

    private static string EditorType => "FSM.ActionNodeEditor";
    private static List<KeyValuePair<string, System.Type>> InConnectors => new List<KeyValuePair<string, System.Type>>()
    {
        new("toggle", typeof(bool))
    };
}

}
