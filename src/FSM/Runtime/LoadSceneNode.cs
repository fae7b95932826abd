using System;
using System.Collections.Generic;
using Base;

namespace FSM
{
    // Hands over to another scene ("scene"), with the loading screen's progress: the start sequence to the menu, the menu to a level.
    public class LoadSceneNode : ActionNode
    {
        private static string EditorType => "FSM.ActionNodeEditor";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("scene", typeof(string))
        };

        public LoadSceneNode(NodeData data)
            : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            SceneLoader.LoadScene(GetLinkedString("scene"));
            End();
        }
    }
}
