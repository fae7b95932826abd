using System;
using System.Collections.Generic;
using UnityEngine;

namespace FSM
{
    // Fires its flow once "time" seconds of game time have passed since it began; with "repeat" it fires again every "time" seconds.
    public class OnTimeNode : ActionNode, ITickableNode
    {
        private static string EditorType => "FSM.ActionNodeEditor";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("time", typeof(float)),
            new KeyValuePair<string, Type>("repeat", typeof(bool))
        };

        public OnTimeNode(NodeData data)
            : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            Save(0f);
            NodeThread.Current.StartTicking(this);
        }

        public void Tick()
        {
            Load(out float elapsed);
            elapsed += Time.deltaTime;
            if (elapsed < GetLinkedNumber("time"))
            {
                Save(elapsed);
                return;
            }
            if (GetLinkedFlag("repeat"))
            {
                Save(0f);
            }
            else
            {
                NodeThread.Current.StopTicking(this);
            }
            End();
        }

        // The elapsed time is a value saved in the thread, which the game save keeps: nothing more to do.
        public void OnGameSave()
        {
        }

        public void OnGameLoaded()
        {
        }
    }
}
