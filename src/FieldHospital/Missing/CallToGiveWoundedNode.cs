using System;
using System.Collections.Generic;
using FSM;

namespace FieldHospital
{
    // The level graph's call for a train of wounded, the caller TrainController.CallToGiveWounded has: "count" soldiers
    // with the injury "wound" (a random one when empty) come by the next train on "tracks" (0 home, 1 front).
    public class CallToGiveWoundedNode : ActionNode
    {
        private static string EditorType => "FSM.ActionNodeEditor";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("tracks", typeof(int)),
            new KeyValuePair<string, Type>("wound", typeof(string))
        };

        public CallToGiveWoundedNode(NodeData data)
            : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            TrainController.CallToGiveWounded((int)GetLinkedNumber("count"), (int)GetLinkedNumber("tracks"), GetLinkedString("wound"));
            End();
        }
    }
}
