using System;
using System.Collections.Generic;
using FSM;
using Base.Events;
using Base.Core;
using Object = UnityEngine.Object;
using UnityEngine;
using static Base.GameData;
using Base.Assets;
using Base;
using static FieldHospital.Events;

namespace FieldHospital
{

    public class OnActorEnterBuildingNode : ActionNode, IEventNode
    {
        public OnActorEnterBuildingNode(NodeData data) : base(data)
        {
        }

#if UNITY_EDITOR
        private static string EditorType { get { return "FSM.ActionNodeEditor"; } }
        private static List<KeyValuePair<string, Type>> InConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("break", typeof(Action)), new KeyValuePair<string, Type>("building", typeof(string)), new KeyValuePair<string, Type>("job", typeof(string)) }; } }
        private static List<KeyValuePair<string, Type>> OutConnectors { get { return new List<KeyValuePair<string, Type>>() { new KeyValuePair<string, Type>("actor", typeof(Actor)) }; } }
#endif

        protected override void CreateActions()
        {
            base.CreateActions();
            _actions["break"] = OnBreak;
        }

        public void OnBreak()
        {
            NodeThread.Current.UnsubscribeFromEvent(ActorsHolder.OnEnter, this);
        }

        public override void Begin()
        {
            base.Begin();
            NodeThread.Current.SubscribeToEvent(ActorsHolder.OnEnter, this, OnEnterBuilding);
        }

        private void OnEnterBuilding()
        {
            string buildingName = GetLinkedString("building");
            string requiredJob = GetLinkedString("job");
            var obj = ActorsHolder.OnEnter.lastParam1;
            if (!ActorMovable.IsJobCompatible(ActorsHolder.OnEnter.lastParam2.Job, requiredJob))
            { return; }
            var building = obj.Actor as ActorBuilding;
            if (building == null)
                return;

            if (building.IsType(buildingName))
            {
                //Save to return
                Save(ActorsHolder.OnEnter.lastParam2);
                End();
            }
        }

        public override object GetObject(string name = "")
        {
            Load(out ActorHuman actor);
            return actor;
        }

        public void OnGameSave()
        {
        }

        public void OnGameLoaded()
        {
            NodeThread.Current.SubscribeToEvent(ActorsHolder.OnEnter, this, OnEnterBuilding);
        }
    }
}
