/*
 * Forces tutorial control onto a UI marker through HighlightNodeBase. OnBegin passes the marker,
 * child index, arrow flag, prompt, image and force flag to TutorialManager.ForceControl. The node
 * is valid only with a non-empty marker name, and any marker select or click event is accepted.
 * OnEnd releases the control with an empty marker.
 */
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class TutorialHighlightUIContextNode : HighlightNodeBase
    {
        protected override Base.Events.EventBase evSelect { get { return Events.Player.Tutorial.OnMarkerSelect; } }
        protected override Base.Events.EventBase evAction { get { return Events.Player.Tutorial.OnMarkerClick; } }

        public TutorialHighlightUIContextNode(NodeData data) : base(data) { }

        protected override void OnBegin()
        {
            string marker = GetLinkedString("marker");
            // The child index is truncated to int, so 2.9 becomes 2.
            int index = (int)GetLinkedNumber("childIndex");
            bool pointArrow = GetLinkedFlag("pointArrow");
            string prompt = GetLinkedString("prompt");
            Sprite image = GetLinkedObject("image") as Sprite;            
            bool force = GetLinkedFlag("force");
            TutorialManager.ForceControl(marker, index, pointArrow, prompt, image, force);
        }

        protected override bool IsValid()
        {
            return !string.IsNullOrEmpty(GetLinkedString("marker"));
        }

        /// <summary>
        /// Both checks accept every event without looking at which marker raised it.
        /// </summary>
        protected override bool IsSelectionValid() { return true; }

        protected override bool IsActionValid() { return true; }

        protected override void OnEnd()
        {
            // The marker link is read again here, and the release happens only when it is still
            // non-empty, matching IsValid.
            if (!string.IsNullOrEmpty(GetLinkedString("marker")))
            {
                TutorialManager.ForceControl("", 0, true, "", null, true);
            }
        }

        static bool EditorOnly { get { return true; } }
    }
}
