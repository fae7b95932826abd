using System;
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    // Start sequence: shows logo "logoID" of the boot scene's SimpleLogoScreen for "time" seconds of real time, then "out".
    // A skip press (any key or the pad's south button before a player exists, or the skip-cinematic input) cuts it short,
    // and the logo screen shows no further logo after a skip: the thread's later logo nodes pass straight on.
    public class ShowSimpleLogoNode : ActionNode, ITickableNode
    {
        private const string SkippedKey = "SimpleLogosSkipped";

        private static string EditorType => "FSM.ActionNodeEditor";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("logoID", typeof(int)),
            new KeyValuePair<string, Type>("time", typeof(float))
        };

        public ShowSimpleLogoNode(NodeData data)
            : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            if (NodeThread.Current.GetNumber(SkippedKey) > 0f)
            {
                End();
                return;
            }
            Save(0f);
            NodeThread.Current.StartTicking(this);
            NodeThread.Current.SubscribeToEvent(Events.Player.Input.OnSkipCinematic, this, Skip);
            Events.UI.Other.OnShowSimpleLogo.Invoke((int)GetLinkedNumber("logoID"), GetLinkedNumber("time"));
        }

        public void Tick()
        {
            if (!PlayerAgent.Initialized && PlayerAgentBase.IsSkipButtonPressed(out bool _))
            {
                Skip();
                return;
            }
            Load(out float elapsed);
            elapsed += Time.unscaledDeltaTime;
            Save(elapsed);
            if (elapsed >= GetLinkedNumber("time"))
            {
                Finish();
            }
        }

        private void Skip()
        {
            NodeThread.Current.SetNumber(SkippedKey, 1f);
            Events.UI.Other.OnSkipSimpleLogo.Invoke();
            Finish();
        }

        private void Finish()
        {
            NodeThread.Current.StopTicking(this);
            NodeThread.Current.UnsubscribeFromEvent(Events.Player.Input.OnSkipCinematic, this);
            End();
        }

        // The logos play in the boot scene only, before any game is saved or loaded: nothing to keep.
        public void OnGameSave()
        {
        }

        public void OnGameLoaded()
        {
        }
    }
}
