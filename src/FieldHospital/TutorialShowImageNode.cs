/*
 * Shows a tutorial object named by the linked "image" string and waits for a simple click. After
 * the click it unsubscribes and calls End. A load shows the object again and resubscribes.
 */
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class TutorialShowImageNode : ActionNode, IEventNode
    {
        public TutorialShowImageNode(NodeData data) : base(data) { }
        #region Event Node
        public override void Begin()
        {
            base.Begin();
            FireTutorial();
        }

        void FireTutorial()
        {
            // "image" is passed as a string name here, not as a Sprite.
            TutorialManager.ShowTutorialObject(GetLinkedString("image"));
            NodeThread.Current.SubscribeToEvent(Events.Player.Tutorial.OnSimpleClick, this, OnTutorialClick);
        }

        void OnTutorialClick()
        {
            NodeThread.Current.UnsubscribeFromEvent(Events.Player.Tutorial.OnSimpleClick, this);
            End();
        }
        public void OnGameSave() { }
        public void OnGameLoaded() { FireTutorial(); }
        #endregion
        static bool EditorOnly { get { return true; } }
    }
}
