/*
 * Top-bar entry for one upgrade: it finds the room the upgrade applies to, shows the upgrade icon
 * and the remaining time, and disposes once the room stops upgrading it.
 */
using Base;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDUpgradeEntry : HUDTopEntryBase
    {
        public string Upgrade { get; private set; }
        public BuildingRoom Room { get; private set; }
        /// <summary>
        /// Disposal depends only on the room's state, so this entry subscribes to no events.
        /// </summary>
        public override bool ReadyToDispose => !Room.IsCurrentlyUpgrading(Upgrade);
        protected override float CurrentProgress => Room.GetUpgradeProgressPercent(Upgrade);

        [SerializeField] private Color activeColor;
        [SerializeField] private Color inactiveColor;
        [SerializeField] private TMP_Text timerText;

        private StringBuilder _builder = new StringBuilder("99:59", 5);

        public void FillData(string upgrade)
        {
            Upgrade = upgrade;
            
            var data = Base.GameData.Upgrades[Upgrade];

            // The first related building is the default room. If the params include addRoom, the
            // value at the same index in value_cell names the room instead.
            string roomKey = data.related_buildings_cell[0];
            
            if (data.param.Contains("addRoom"))
            {
                for (int i = 0; i < data.param_cell.Length; i++)
                {
                    if (data.param_cell[i] == "addRoom")
                    {
                        roomKey = data.value_cell[i];
                        break;
                    }
                }
            }

            Room = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindBuildingRoom(roomKey);

            Sprite icon = IconContainer.FindUpgrade(Upgrade);
            SetupIcons(icon, activeColor, icon, inactiveColor);
            Initialize();
        }

        protected override void UpdateState()
        {
            base.UpdateState();
            int minutes = Room.GetUpgradeRemainingTimeInMinutes(Upgrade);
            // Example: 135 minutes gives hours 2 and minutes 15. Hours are written at indices 0 to
            // 1 and minutes at 3 to 4 of the 99:59 buffer.
            int hours = minutes / 60;
            minutes %= 60;
            _builder.FillIntToStringBuilder(hours, 0, 1);
            _builder.FillIntToStringBuilder(minutes, 3, 4, false, '0');
            timerText.SetText(_builder);
        }
    }
}
