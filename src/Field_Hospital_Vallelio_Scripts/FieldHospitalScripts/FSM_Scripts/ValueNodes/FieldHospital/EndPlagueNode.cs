using System;
using FSM;
using Base.Core;
using Manager;
using Object = UnityEngine.Object;
using Events.Gameplay.Plague;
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
            OnPlagueEnded.Invoke();
            End();
        }

#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ActionNodeEditor"; } }
#endif
    }
}
