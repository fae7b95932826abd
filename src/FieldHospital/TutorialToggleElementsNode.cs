/*
 * Sets the visibility of the tutorial marker named by the "marker" link from the "state" flag,
 * then ends at once.
 */
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class TutorialToggleElementsNode : ActionNode
    {
        public TutorialToggleElementsNode(NodeData data) : base(data) { }

        public override void Begin()
        {
            base.Begin();
            string marker = GetLinkedString("marker");
            bool state = GetLinkedFlag("state");
            // The flag is inverted before it is passed on, so a state of true calls ToggleMarker
            // with false.
            TutorialMarker.ToggleMarker(marker, !state);
            End();
        }

        static bool EditorOnly { get { return true; } }
    }
}
