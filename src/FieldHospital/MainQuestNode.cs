/*
 * Flow node that reads a title, a description and a time in days from its inputs, sends them to
 * the main-quest HUD, and ends at once.
 */
using System.Collections.Generic;
using FSM;
using Base;

namespace FieldHospital {
public class MainQuestNode : ActionNode
{
    public MainQuestNode(NodeData data) : base(data) { }

    public override void Begin()
    {
        base.Begin();
        
        var title = GetLinkedString("MainQuestTitle");
        var description = GetLinkedString("MainQuestDesc");
        // The float input is cast to int, so fractions are dropped; for example, 7.9 becomes 7.
        var timeInDay = (int)GetLinkedNumber("MainQuestTime");

        HUDMainQuestManager.SetMainQuestData(new HUDMainQuestManager.MainQuestData(title, description, timeInDay));

        End();
    }

    private static string EditorType => "FSM.ActionNodeEditor";
    private static List<KeyValuePair<string, System.Type>> InConnectors => new List<KeyValuePair<string, System.Type>>()
    {
        new("MainQuestTitle", typeof(string)),
        new("MainQuestDesc", typeof(string)),
        new("MainQuestTime", typeof(float))
    };
    private static bool EditorOnly => true;
}

}
