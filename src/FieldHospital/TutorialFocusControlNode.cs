/*
 * Focuses a tutorial marker with a prompt and an optional image, then waits for a simple click.
 * Begin does not call End itself. The node ends only when the click handler unsubscribes. After a
 * load, the focus and the subscription are set up again.
 */
using UnityEngine;
using FSM;
using Base.Events;

namespace FieldHospital
{
    public class TutorialFocusControlNode : ActionNode, IEventNode
    {
        public TutorialFocusControlNode(NodeData data) : base(data) { }
        #region Event Node
        public override void Begin()
        {
            base.Begin();
            FireTutorial();
        }

        void FireTutorial()
        {
            string marker = GetLinkedString("marker");
            string prompt = GetLinkedString("prompt");
            // A linked object that is not a Sprite becomes null through the as cast.
            Sprite image = GetLinkedObject("image") as Sprite;
            TutorialManager.FocusMarker(marker, prompt, image);
            NodeThread.Current.SubscribeToEvent(Events.Player.Tutorial.OnSimpleClick, this, OnTutorialClick);
        }

        void OnTutorialClick()
        {
            NodeThread.Current.UnsubscribeFromEvent(Events.Player.Tutorial.OnSimpleClick, this);
            End();
        }
        public void OnGameSave() { }
        /// <summary>
        /// Runs FireTutorial again, which reads the linked values again and resubscribes to the
        /// click event.
        /// </summary>
        public void OnGameLoaded() { FireTutorial(); }
        #endregion
        static bool EditorOnly { get { return true; } }
    }
}
