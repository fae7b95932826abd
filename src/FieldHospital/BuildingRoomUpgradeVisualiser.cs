/*
 * Registers this component with a room's visualiser lists and switches configured objects, holder
 * slots and sub-slots between a pre-upgrade and a post-upgrade look. Initialize must run first,
 * because it sets _room, which CountSlotsOfType and LoadUpgrade read. The upgraded look is applied
 * in three cases: at initialisation when the room's tier already reaches the upgrade's tier, when
 * an upgrade-finish event names this upgradeID, or when LoadUpgrade is called with the same room.
 * Passing isReverse inverts every configured shouldBeActive flag to give the pre-upgrade look.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital {
	public class BuildingRoomUpgradeVisualiser:MonoBehaviour {
#pragma warning disable 0649
		[SerializeField, GameDataSheetKey("TEC_Upgrades", "related_buildings", "upgradeBuilding")] private string upgradeID;
		[SerializeField] private string upgradeBuilding;
		private BuildingRoom _room;
		[SerializeField] private List<HolderSlot> upgradeSlots;
		[SerializeField, OneLinePair("objectRef", "shouldBeActive")]
		private List<ObjectState> objectsState;
		[SerializeField, OneLinePair("subSlotRef", "shouldBeActive")] private List<SubSlots> subSlotState;
#pragma warning restore 0649

		public void Initialize(BuildingRoom room) {
			this._room = room;

			int upgradeTier;
			// Visualisers with slots go in the list keyed by upgradeID, and those without go under
			// upgradeID plus "_empty", so for an upgradeID of "X" a slotless visualiser lands
			// under "X_empty". A missing list is created before adding.
			if(upgradeSlots.Count > 0) {
				List<BuildingRoomUpgradeVisualiser> visualiserList;
				if(!_room.visualisers.TryGetValue(upgradeID, out visualiserList)) {
					_room.visualisers[upgradeID] = visualiserList = new List<BuildingRoomUpgradeVisualiser>();
				}
				visualiserList.Add(this);
			} else {
				string emptyVisualiserID = upgradeID + "_empty";
				List<BuildingRoomUpgradeVisualiser> visualiserList;
				if(!_room.visualisers.TryGetValue(emptyVisualiserID, out visualiserList)) {
					_room.visualisers[emptyVisualiserID] = visualiserList = new List<BuildingRoomUpgradeVisualiser>();
				}
				visualiserList.Add(this);
			}

			// A non-tier upgrade or a room below the tier takes the else branch: objects and
			// sub-slots get the opposite of their configured state, and each slot and its linked
			// slot are hidden.
			if(BuildingRoom.IsTierUpgrade(upgradeID, out upgradeTier) && _room.UpgradeTier >= upgradeTier) {
				CheckObjectsStates();
				ActivateSlots();
				ActivateSubSlots();
			} else {
				CheckObjectsStates(true);
				ActivateSubSlots(true);
				foreach(HolderSlot slot in upgradeSlots) {
					slot.gameObject.SetActive(false);
					if(slot.LinkedSlot != null) {
						slot.LinkedSlot.gameObject.SetActive(false);
					}
				}
			}
		}

		/// <summary>
		/// The subscription follows the enabled state, so upgrades that finish while this component
		/// is disabled are not seen.
		/// </summary>
		private void OnEnable() {
			Events.Building.Upgrade.OnFinish += OnRoomUpgrade;
		}

		private void OnDisable() {
			Events.Building.Upgrade.OnFinish -= OnRoomUpgrade;
		}


		public bool IsVisualiserSlot(HolderSlot slot) {
			return upgradeSlots.Contains(slot);
		}

		/// <summary>
		/// Null objectRef entries are skipped, and isReverse applies the inverse of shouldBeActive.
		/// </summary>
		private void CheckObjectsStates(bool isReverse = false) {
			foreach(var pair in objectsState) {
				if(pair.objectRef != null) {
					pair.objectRef.SetActive(isReverse ? !pair.shouldBeActive : pair.shouldBeActive);
				}
			}
		}

		private void ActivateSubSlots(bool isReverse = false) {
			foreach(var pair in subSlotState) {
				// PrepareSlotToDisable is called on exactly the sub-slots about to be set
				// inactive, before SetActive runs. In reverse mode those are the ones configured
				// as active.
				if(isReverse ? pair.shouldBeActive : !pair.shouldBeActive) {
					pair.subSlotRef.PrepareSlotToDisable();
				}

				pair.subSlotRef.gameObject.SetActive(isReverse ? !pair.shouldBeActive : pair.shouldBeActive);
			}
		}

		/// <summary>
		/// Only the upgrade name is compared, not the room, so every visualiser with this upgradeID
		/// reacts whichever room finished.
		/// </summary>
		private void OnRoomUpgrade(BuildingRoom room, string upgrade) {
			if(upgrade != upgradeID) {
				return;
			}

			CheckObjectsStates();
			ActivateSlots();
			ActivateSubSlots();
		}

		/// <summary>
		/// Adds GetCapacity(false) for upgrade slots that are currently in the room's Slots and
		/// match both Type and RequiredJob of the given slot.
		/// </summary>
		public int CountSlotsOfType(HolderSlot slotToCompare) {
			int count = 0;
			foreach(HolderSlot slot in upgradeSlots) {
				if(_room.Slots.Contains(slot) && slot.Type == slotToCompare.Type && slot.RequiredJob == slotToCompare.RequiredJob) {
					count += slot.GetCapacity(false);
				}
			}

			return count;
		}

		/// <summary>
		/// Clears the required tier to 0 and activates each slot and its linked slot. It returns
		/// the summed capacity, so slots of capacity 2 and 3 return 5.
		/// </summary>
		public int ActivateSlots() {
			int count = 0;
			foreach(HolderSlot slot in upgradeSlots) {
				slot.SetRequiredTier(0);
				slot.gameObject.SetActive(true);
				if(slot.LinkedSlot) {
					slot.LinkedSlot.SetRequiredTier(0);
					slot.LinkedSlot.gameObject.SetActive(true);
				}

				count += slot.GetCapacity(false);
			}

			return count;
		}

		/// <summary>
		/// Calls for any other room are ignored.
		/// </summary>
		public void LoadUpgrade(BuildingRoom loadingRoom) {
			if(this._room != loadingRoom) {
				return;
			}

			CheckObjectsStates();
			ActivateSlots();
			ActivateSubSlots();
		}

		/// <summary>
		/// Adds only trigger colliders found on configured objects, appending to the caller's list
		/// without clearing it.
		/// </summary>
		public void GetObjectsColliders(ref List<Collider> colliders) {
			foreach(var pair in objectsState) {
				if(pair.objectRef == null) {
					continue;
				}

				Collider col = pair.objectRef.GetComponent<Collider>();
				if(col != null && col.isTrigger) {
					colliders.Add(col);
				}
			}
		}
	}
}
