/*
 * Holds one horizontal row of upgrade buttons in a room's tree and passes initialization and
 * refresh from the view's room holder down to each button.
 */
using UnityEngine;

// Attached to: Horizontal group in upgrades tree.
namespace FieldHospital
{
	public class HUDBuildingUpgradeRow : MonoBehaviour
	{
		[SerializeField]
		private HUDBuildingUpgradeButton[] upgrades = null;

		public HUDBuildingUpgradeButton GetUpgrade(int index)
		{
			// Out-of-range indices return null, which lets callers scan a fixed range of columns.
			if(index < 0 || index >= upgrades.Length)
			{
				return null;
			}
			return upgrades[index];
		}
		public HUDBuildingUpgradeButton FindUpgrade(string upgrade)
		{
			for(int i = 0; i < upgrades.Length; i++)
			{
				// The first button with a matching key wins; tier buttons match by the key they
				// rewrote in Initialize.
				if(upgrades[i].UpgradeKey == upgrade)
				{
					return upgrades[i];
				}
			}

			return null;
		}
		public void Initialize(HUDBuildingUpgradesView view, string roomID)
		{
			for(int u = 0; u < upgrades.Length; u++)
			{
				upgrades[u].Initialize(view, roomID);
			}
		}
		public void Refresh()
		{
			for(int u = 0; u < upgrades.Length; u++)
			{
				upgrades[u].Refresh();
			}
		}
	}
}
