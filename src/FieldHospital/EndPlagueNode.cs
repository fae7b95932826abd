using System;
using FSM;
using Base.Core;
using Base;
using Object = UnityEngine.Object;
using Base.Events.DataTypes;
using Base.Events;



namespace FieldHospital
{
    public class EndPlagueNode : ActionNode
    {
        public EndPlagueNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            var playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            playerHuman.Civilians.ChangeCivilianStatus(CivilianActorsManager.State.Neutral);
            Events.Gameplay.Plague.OnPlagueEnded.Invoke();
            End();
        }

#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ActionNodeEditor"; } }
#endif
    }
}
