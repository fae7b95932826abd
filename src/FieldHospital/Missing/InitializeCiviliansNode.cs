using System;
using System.Collections.Generic;
using FSM;

namespace FieldHospital
{
    // The level graph's start of its village, the caller CivilianActorsManager's InitializeMeetingData and
    // InitializeSleepingData have: how often and how long civilians meet, their sleep and wake hours (hhmm), then
    // "count" civilians spawned at the level's houses ("houseSpawnChance" %) or meeting spots, "spawnIdleChance" % idle,
    // unless a chapter save already brought the previous chapter's civilians.
    public class InitializeCiviliansNode : ActionNode
    {
        private static string EditorType => "FSM.ActionNodeEditor";

        private static List<KeyValuePair<string, Type>> InConnectors => new List<KeyValuePair<string, Type>>
        {
            new KeyValuePair<string, Type>("count", typeof(int)),
            new KeyValuePair<string, Type>("houseSpawnChance", typeof(float)),
            new KeyValuePair<string, Type>("spawnIdleChance", typeof(float)),
            new KeyValuePair<string, Type>("meetingChance", typeof(int)),
            new KeyValuePair<string, Type>("meetingTimeMin", typeof(int)),
            new KeyValuePair<string, Type>("meetingTimeMax", typeof(int)),
            new KeyValuePair<string, Type>("sleepHour", typeof(int)),
            new KeyValuePair<string, Type>("wakeHour", typeof(int))
        };

        public InitializeCiviliansNode(NodeData data)
            : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();
            CivilianActorsManager civilians = Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Civilians;
            civilians.InitializeMeetingData((int)GetLinkedNumber("meetingChance"), (int)GetLinkedNumber("meetingTimeMin"), (int)GetLinkedNumber("meetingTimeMax"));
            civilians.InitializeSleepingData((int)GetLinkedNumber("sleepHour"), (int)GetLinkedNumber("wakeHour"));
            if (!civilians.AlreadyInitialized)
            {
                civilians.InitializeCivilians((int)GetLinkedNumber("count"), GetLinkedNumber("houseSpawnChance"), GetLinkedNumber("spawnIdleChance"));
            }
            End();
        }
    }
}
