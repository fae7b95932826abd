/*
 * Lights a connector in the upgrade tree when the linked room has every listed requirement. It
 * re-checks on enable and after each finished upgrade.
 */
using Base;

using UnityEngine;
using UnityEngine.UI;

// Attached to: Building_UpgradesOverview_Connection...
namespace FieldHospital
{
	public class HUDBuildingUpgradeConnection : MonoBehaviour
	{
		[SerializeField]
		private string[] requirements = null;
		[SerializeField]
		private Image active = null;

		public Image otherSide;

		private string _linkedRoom;

		private void OnEnable()
		{
			if(string.IsNullOrEmpty(_linkedRoom))
			{
				// The linked room is read once from the first requirement's related_buildings
				// entry, so every requirement is checked against that one room.
				_linkedRoom = GameData.Upgrades[requirements[0]].related_buildings;
			}
			Events.Building.Upgrade.OnFinish += OnUpgrade;
			RefreshState();
		}
		private void OnDisable()
		{
			Events.Building.Upgrade.OnFinish -= OnUpgrade;
		}
		private void OnUpgrade(BuildingRoom room, string upgrade)
		{
			RefreshState();
		}
		private void RefreshState()
		{
			if(PlayersManager.PlayersCount == 0)
			{
				return;
			}

			// Only the first player is consulted; with no players, the connector keeps its last
			// state.
			PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			BuildingRoom room = player.Actors.FindBuildingRoom(_linkedRoom, false, null);
			bool fulfilled = room;
			if(fulfilled)
			{
				for(int r = 0; r < requirements.Length; r++)
				{
					if(room.HasParam(requirements[r]) == false)
					{
						fulfilled = false;
						break;
					}
				}
			}

			active.gameObject.SetActive(fulfilled);
		}
	}
}
