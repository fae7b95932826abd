/*
 * Highlights a world selectable for the tutorial on top of HighlightNodeBase. It finds the target
 * through a tutorial marker and, failing that, through a building lookup. OnBegin focuses the
 * target, draws a forced outline in the linked color and saves it. The hover and click checks
 * compare the selection in each event with the saved one. OnEnd removes the focus and the outline
 * again.
 */
using UnityEngine;
using FSM;
using Base;
using Base.Events;

namespace FieldHospital
{
    public class TutorialHighlightSelectableNode : HighlightNodeBase
    {   
        protected override EventBase evSelect { get { return Events.Player.Selection.OnHover; } }
        protected override EventBase evAction { get { return Events.Player.Tutorial.OnSelectableClick; } }

        public TutorialHighlightSelectableNode(NodeData data) : base(data) { }

        protected override bool IsValid()
        {
            // The node counts as valid only when the marker lookup or the building lookup finds a
            // selection.
            return FindSelection() != null;
        }

        protected override void OnBegin()
        {
            Color color = GetLinkedColor("color");
            Selection selection = FindSelection();
            // FocusSelectable is called even with a null selection, but only a non-null selection
            // is outlined and saved.
            TutorialManager.FocusSelectable(selection, GetLinkedFlag("force"));
            if (selection)
            {
                selection.ForceOutline(color);
                Save(selection);
            }
        }

        protected override bool IsSelectionValid()
        {
            Selection arg;
            Load(out arg);
            // Reads the hover event's last parameter and accepts it only when it refers to the
            // saved selection.
            return (evSelect as Event<ISelectable>).lastParam.Selection == arg;
        }

        protected override bool IsActionValid()
        {
            Selection arg;
            Load(out arg);
            return (evAction as Event<ISelectable>).lastParam.Selection == arg;
        }

        protected override void OnEnd()
        {
            Selection selection;
            Load(out selection);
            // Cleanup runs only when a selection was saved, and FocusSelectable(null, true) clears
            // the tutorial focus.
            if (selection != null)
            {
                TutorialManager.FocusSelectable(null, true);
                selection.RemoveForcedOutline();
            }
        }

        Selection FindSelection()
        {
            // A marked object takes priority, and the building named by the "building" link is
            // tried only when no marker is found; when neither is found the result is null.
            var marker = TutorialMarker.FindMarkedObject<TutorialMarkerSelectable>(GetLinkedString("marker"));
            if (marker)
                return marker.Selection;
            string building = GetLinkedString("building");
            // Assumes that player agent 0 is a PlayerHuman.
            var buildingRange = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuilding(building);
            if (buildingRange)
                return buildingRange.Selection;
            return null;
        }

        static bool EditorOnly { get { return true; } }
    }
}
