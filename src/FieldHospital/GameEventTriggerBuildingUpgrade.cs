/*
 * Counts upgrades of a given building type, on finish by default or on start when checkStart is
 * set. If the player's room for that building already has the upgrade parameter, the trigger
 * auto-completes and subscribes to nothing. OnRoomUpgrade needs both the building ID and the
 * upgrade name to match.
 */
using Base;
using static Base.GameData;
using System.Collections.Generic;
using System;


namespace FieldHospital
{
    public class GameEventTriggerBuildingUpgrade : GameEventTrigger
    {
        private string  building;
        private string  upgrade;
        private bool    checkStart;

        public override GameEvent.TriggerType EnumType => GameEvent.TriggerType.BuildingUpgrade;

        protected override void InitializeInner(ITriggerSource source)
        {
            building    = source.GetString("building");
            upgrade     = source.GetString("upgrade");
            checkStart  = source.GetBool("checkStart");

            var room = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuildingRoom(building);
            // If no room is found, or it lacks the upgrade, the trigger waits for upgrade events
            // instead.
            if(room && room.HasParam(upgrade))     // Return if conditions are already met: Event entire hospital or the building has the upgrade already
            {
                AutoComplete();
                return;
            }

            if(!checkStart)
                Events.Building.Upgrade.OnFinish    += OnRoomUpgrade;
            else
                Events.Building.Upgrade.OnStart     += OnRoomUpgrade;
        }

        public override void Dispose()
        {
            base.Dispose();

            // Both handlers are removed because only one was added, depending on checkStart;
            // removing a handler that was never added leaves a C# event unchanged.
            Events.Building.Upgrade.OnFinish    -= OnRoomUpgrade;
            Events.Building.Upgrade.OnStart     -= OnRoomUpgrade;
        }

        private void OnRoomUpgrade(BuildingRoom room, string upgrade)
        {
            if(room.BuildingID != building)
                return;

            if(upgrade != this.upgrade)
                return;

            ChangeProgress(1);
        }

        private static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("building", typeof(string)));
                list.Add(new KeyValuePair<string, Type>("upgrade", typeof(string)));
                list.Add(new KeyValuePair<string, Type>("checkStart", typeof(bool)));
                return list;
            }
        }

        private static string InputForOverridePredefinedPopups => "building";

        /// <summary>
        /// For the "upgrade" input, lists the upgrades that DataSheet matches on related_buildings
        /// against param. Returns null for other headers or when nothing matches.
        /// </summary>
        private static string[] GetOverridePredefinedPopups(string header, string param)
        {
            if(header != "upgrade")
                return null;
  
            var list = new List<string>();
            DataSheet<DataRow_Upgrades>.GetMatches("related_buildings", param, ref list, false);
            if(list.Count == 0)
                return null;

            return list.ToArray();
        }
    }
}
