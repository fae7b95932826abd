/*
 * Runs the building upgrades screen. Each room has a holder bundling its tree rows, tier buttons
 * and tier connector graphics, and the view switches rooms, fills the detail panel for the
 * selected upgrade and starts purchases. Initialize passes the view and room ID down through
 * holders and rows to every button, and activation then shows room 0. Buttons call OnUpgradeSelect
 * to fill name, bonuses, costs and requirement errors, and OnUpgradeClick, which validates, spends
 * resources and begins construction. Update turns the ward images toward the active room, and
 * input cycles rooms, scrolls the description and swaps focus.
 */
using Base;

using TMPro;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

using System.Collections.Generic;


namespace FieldHospital
{
	// Attached to: HUD_BuildingUpgrades
	public class HUDBuildingUpgradesView : HUDView
	{
		/// <summary>
		/// The rotation given to ward images of inactive rooms; the active one turns back to
		/// identity.
		/// </summary>
		private readonly Quaternion hiddenRot = Quaternion.Euler(0f, 0f, 180f);
		[SerializeField]
		private string resourceMarkerPool = null;

		/// <summary>
		/// A per-room bundle set up in the inspector. Toggle only shows or hides the tier button
		/// group, and refreshes the buttons when it is shown.
		/// </summary>
		[System.Serializable]
		public class BuildingRoomUpgradesHolder
		{
			[SerializeField]
			private string roomID = null;
			[SerializeField]
			private GameObject parent = null;
			[SerializeField]
			private HUDBuildingUpgradeRow[] rows = null;
			[SerializeField]
			private HUDBuildingUpgradeConnection[] connections = null;

			[SerializeField]
			private GameObject uptierParent = null;
			[SerializeField]
			private HUDBuildingUpgradeButton[] uptierButtons = null;
			[SerializeField]
			private GameObject[] connectionsActive = null, connectionsInactive = null;

			private HUDBuildingUpgradesView view;

			public string RoomID => roomID;
			public bool IsActive => parent.activeSelf;

			public void Initialize(HUDBuildingUpgradesView view)
			{
				this.view = view;
				for(int r = 0; r < rows.Length; r++)
				{
					rows[r].Initialize(view, roomID);
				}
				for(int t = 0; t < uptierButtons.Length; t++)
				{
					uptierButtons[t].Initialize(view, roomID);
				}
			}
			public void Toggle(bool state)
			{
				uptierParent.SetActive(state);
				if(!state)
				{
					return;
				}
				for(int r = 0; r < rows.Length; r++)
				{
					rows[r].Refresh();
				}
				for(int t = 0; t < uptierButtons.Length; t++)
				{
					uptierButtons[t].Refresh();
				}
			}
			/// <summary>
			/// Connector c is active once the room's tier reaches c: tier 1 lights 0 and 1 and
			/// leaves 2 inactive, and a missing room (-1) leaves all inactive. connectionsInactive
			/// needs at least as many entries as connectionsActive.
			/// </summary>
			public void RefreshTierConnections()
			{
				BuildingRoom room = view.Building.FindRoom(roomID, false);
				int tierProgress = room == null ? -1 : room.UpgradeTier;
				for(int c = 0; c < connectionsActive.Length; c++)
				{
					connectionsActive[c].SetActive(tierProgress >= c);
					connectionsInactive[c].SetActive(tierProgress < c);
				}
			}
			/// <summary>
			/// With switchSelection true, focus swaps: from the tree to the first tier button, or
			/// back to the tree when a tier button is selected. With false, the current kind is
			/// kept. The tree pick is the first button that exists in columns 0 to 9, row by row.
			/// </summary>
			public HUDButton GetButtonToSelect(bool switchSelection = true)
			{
				// Try to return selected tier button or vice-versa.
				if(IsAnyTierButtonActive() != switchSelection)
				{
					return uptierButtons[0].Button;
				}
				// Failed: return the first tree icon that is active.
				for(int r = 0; r < rows.Length; r++)
				{
					for(int c = 0; c < 10; c++)
					{
						HUDBuildingUpgradeButton button = rows[r].GetUpgrade(c);
						if(button)
						{
							return button.Button;
						}
					}
				}
				return null;
			}
			public HUDBuildingUpgradeRow GetRow(int rowID)
			{
				if(rowID < 0 || rowID >= rows.Length)
				{
					return null;
				}
				return rows[rowID];
			}
			public HUDBuildingUpgradeButton GetUpgrade(int rowID, int columnID)
			{
				HUDBuildingUpgradeRow row = GetRow(rowID);
				if(row)
				{
					return row.GetUpgrade(columnID);
				}
				return null;
			}
			public HUDBuildingUpgradeButton FindUpgrade(string upgrade)
			{
				for(int r = 0; r < rows.Length; r++)
				{
					HUDBuildingUpgradeButton button = rows[r].FindUpgrade(upgrade);
					if(button)
					{
						return button;
					}
				}

				return null;
			}
			/// <summary>
			/// Decided by selection, not by upgrade state: true when any tier button is the
			/// selected HUDButton.
			/// </summary>
			public bool IsAnyTierButtonActive()
			{
				for(int r = 0; r < uptierButtons.Length; r++)
				{
					if(uptierButtons[r].Button.IsSelected)
					{
						return true;
					}
				}
				return false;
			}
		}

		[SerializeField]
		private BuildingRoomUpgradesHolder[] roomUpgrades = null;
		[SerializeField]
		private HUDScrollView scrollView = null;
		[SerializeField]
		private TMP_Text upgradeName = null;
		[SerializeField]
		private TMP_Text upgradeDesc = null;
		[SerializeField]
		private Image upgradeIcon = null;
		[SerializeField]
		private TMP_Text upgradeBonuses = null;
		[SerializeField]
		private Transform resourcesRequiredParent = null;
		[SerializeField]
		private float scrollSpeed = 0.01f;

		[SerializeField]
		private TMP_Text errorInfo = null;

		[SerializeField]
		private TextLocalised switchSelectionInfo = null;

		[SerializeField]
		private ScrollRect descriptionScrollView = null;
		[SerializeField]
		private Image descriptionImage = null;
		[SerializeField]
		private TMP_Text descriptionText = null;

		[SerializeField]
		private HUDSubviewCycler wardCycler = null;
		[SerializeField]
		private Transform wardsParent = null;
		[SerializeField]
		private float rotationSpeed = 5f;

		private readonly List<HUDResourceCostElement> _costElements = new List<HUDResourceCostElement>();
		/// <summary>
		/// lastActiveRoom is kept so Update can pick the rotation direction.
		/// </summary>
		private int lastActiveRoom, activeRoom;

		public ActorBuilding Building => (SubParent as HUDBuildingView).Building;

		protected override void Update()
		{
			base.Update();
			if(wardsParent == null)
			{
				return;
			}
			// Child order must match roomUpgrades order, since child i is compared with
			// activeRoom.
			for(int i = 0; i < wardsParent.childCount; i++)
			{
				Transform child = wardsParent.GetChild(i);
				Quaternion expectedRot = i == activeRoom ? Quaternion.identity : hiddenRot;
				// +1 when moving forward or wrapping from the last room to the first, and -1
				// otherwise, including a wrap from the first room to the last. With 3 rooms: 0 to
				// 1 gives +1, 2 to 0 gives +1, and 0 to 2 gives -1.
				int direction = ((lastActiveRoom < activeRoom || (lastActiveRoom == roomUpgrades.Length - 1 && activeRoom == 0)) &&
					(lastActiveRoom != 0 || activeRoom != roomUpgrades.Length - 1)) ? 1 : -1;
				// Steps by rotationSpeed degrees per frame and snaps once within one step, so the
				// rotation ends exactly on the target.
				if(Quaternion.Angle(child.rotation, expectedRot) > rotationSpeed)
				{
					child.rotation *= Quaternion.Euler(0f, 0f, direction * rotationSpeed);
				}
				else
				{
					child.rotation = expectedRot;
				}
			}
		}

		public override void Initialize()
		{
			base.Initialize();
			for(int i = 0; i < roomUpgrades.Length; i++)
			{
				roomUpgrades[i].Initialize(this);
			}
		}
		protected override void OnActivate()
		{
		}
		protected override void OnDeactivate()
		{
		}
		protected override void PostActivate()
		{
			base.PostActivate();
			ToggleRoom(0);
		}
		protected override void OnRefresh()
		{
		}

		/// <summary>
		/// Records the previous room before switching, then selects the room in the building and
		/// refreshes only its holder, keeping focus on the same kind of button.
		/// </summary>
		public void ToggleRoom(int index)
		{
			lastActiveRoom = activeRoom;
			activeRoom = index;
			Building.SelectRoom(roomUpgrades[index].RoomID);
			if(wardCycler)
			{
				wardCycler.ToggleSubviewImage(index);
			}
			for(int i = 0; i < roomUpgrades.Length; i++)
			{
				if(index == i)
				{
					roomUpgrades[i].Toggle(true);
					HUDButton button = roomUpgrades[i].GetButtonToSelect(false);
					Select(button, false);
				}
				else
				{
					roomUpgrades[i].Toggle(false);
				}
			}
		}
		public void ScrollDown(float direction)
		{
			if(descriptionScrollView != null)
			{
				descriptionScrollView.verticalNormalizedPosition += direction * scrollSpeed;
			}
		}
		/// <summary>
		/// Wraps once in each direction: with 3 rooms, 2 + 1 becomes 0 and 0 - 1 becomes 2.
		/// </summary>
		public void CycleRoom(int direction)
		{
			int newIndex = activeRoom + direction;
			if(newIndex >= roomUpgrades.Length)
			{
				newIndex -= roomUpgrades.Length;
			}
			if(newIndex < 0)
			{
				newIndex += roomUpgrades.Length;
			}
			
			ToggleRoom(newIndex);
		}

		public void OnUpgradeClick(HUDBuildingUpgradeButton upgrade)
		{
			// Nothing happens when the upgrade is already building, its tier is already reached,
			// or the ordinary upgrade is already owned.
			BuildingRoom room = Building.FindRoom(upgrade.RoomID, true);
			int uptierLevel;
			if(room.IsCurrentlyUpgrading(upgrade.UpgradeKey))
			{
				return;
			}
			else
			{
				bool istierUpgrade = BuildingRoom.IsTierUpgrade(upgrade.UpgradeKey, out uptierLevel);
				if(istierUpgrade)
				{
					if(room.UpgradeTier >= uptierLevel)
					{
						return;
					}
				}
				else if(room.HasParam(upgrade.UpgradeKey))
				{
					return;
				}
			}

			if(CheckUpgradeRequirements(upgrade) == false)
			{
				return;
			}

			PlayerHuman player = PlayersManager.FindPlayerAgent<PlayerHuman>();
			// Tier upgrades are priced from the Buildings table under the rewritten tier key;
			// ordinary ones are priced from the Upgrades table.
			Dictionary<string, double> costs = PlayerResourcesContainer.DecodeResourceCosts(
				uptierLevel >= 0 ? GameData.Buildings[upgrade.UpgradeKey].build_cost_cell : GameData.Upgrades[upgrade.UpgradeKey].build_cost_cell, 0f);
			if(player.Resources.HasSufficient(costs) == false)
			{
				return;
			}

			// Resources are spent only after HasSufficient passes, and before construction starts.
			player.Resources.Spend(costs, 0f);
			room.BeginConstruction(upgrade.UpgradeKey, true);
		}
		/// <summary>
		/// Clears and rebuilds the error text. Each missing prerequisite adds a localized line
		/// unless tier progress covers it, and any such line makes the result false.
		/// </summary>
		private bool CheckUpgradeRequirements(HUDBuildingUpgradeButton upgrade)
		{
			errorInfo.text = "";
			PlayerHuman player = PlayersManager.FindPlayerAgent<PlayerHuman>();

			BuildingRoom room = Building.FindRoom(upgrade.RoomID, true);
			bool fulfilled = true;
			GameData.DataRow_Upgrades dataRow = GameData.Upgrades[upgrade.UpgradeKey];
			foreach(string prerequisite in dataRow.prerequisites_cell)
			{
				if(room.HasParam(prerequisite) == false)
				{
					string error;
					// An empty prerequisite is passed over only when this button is a tier upgrade
					// whose tier the room already has.
					if(string.IsNullOrEmpty(prerequisite))
					{
						int tierUpgrade;
						if(BuildingRoom.IsTierUpgrade(upgrade.UpgradeKey, out tierUpgrade) && room.UpgradeTier >= tierUpgrade)
						{
							continue;
						}
					}
					else
					{
						int tierUpgrade;
						// A tier prerequisite counts as met once the room's tier reaches it, even
						// without the param itself.
						if (BuildingRoom.IsTierUpgrade(prerequisite, out tierUpgrade))
						{
							if(room.UpgradeTier >= tierUpgrade)
							{
								continue;
							}
						}
					}

					error = "HUD_upgrade_error_upgrade";
					if(errorInfo.text.Length > 0)
					{
						errorInfo.text += "\n";
					}
					errorInfo.text += GameData.Lang[error] + GameData.Lang[prerequisite];

					fulfilled = false;
				}
			}

			// The panel is shown, and its layout is rebuilt at once so it fits the new text in
			// this frame.
			if(errorInfo.text.Length > 0)
			{
				errorInfo.transform.parent.gameObject.SetActive(true);
				LayoutRebuilder.ForceRebuildLayoutImmediate(errorInfo.transform.parent as RectTransform);
			}

			return fulfilled;
		}
		public void OnUpgradeSelect(HUDBuildingUpgradeButton upgrade)
		{
			// Deset last stuff.
			foreach(HUDResourceCostElement element in _costElements)
			{
				ObjectPool.ReturnToPool(element);
			}
			_costElements.Clear();

			// Auto-scrolls to the button only while a gamepad is in use.
			if(PlayerAgentBase.GamepadInUse && scrollView != null)
			{
				scrollView.ScrollTo(upgrade.transform as RectTransform);
			}

			upgradeName.text = GameData.Lang[upgrade.UpgradeKey];
			string desc = GameData.Lang[upgrade.UpgradeKey + "_desc"];
			upgradeDesc.text = desc;

			Sprite sprite = IconContainer.FindIcon(upgrade.UpgradeKey);
			if(sprite)
			{
				if(upgradeIcon != null)
				{
					upgradeIcon.sprite = sprite;
				}
				if(descriptionImage != null)
				{
					descriptionImage.sprite = sprite;
				}
			}

			int uptierLevel;
			// Tier upgrades use one localized _bonus text; ordinary upgrades build one line per
			// param/value pair.
			if(BuildingRoom.IsTierUpgrade(upgrade.UpgradeKey, out uptierLevel))
			{
				upgradeBonuses.SetText(GameData.Lang[upgrade.UpgradeKey + "_bonus"]);
			}
			else
			{
				string[] param = GameData.Upgrades[upgrade.UpgradeKey].param_cell;
				string[] value = GameData.Upgrades[upgrade.UpgradeKey].value_cell;
				string listup = "";
				for(int p = 0; p < param.Length && p < value.Length; p++)
				{
					string bonus = param[p];
					string sVal = value[p];
					// Values shorter than three characters are shown as plain numbers; longer ones
					// are read as multipliers and shown as a percentage off 1, made positive. For
					// example, 5 shows 5, 1.25 shows 25, and 0.8 shows 20.
					bool numberOnly = sVal.Length < 3;

					double numVal;
					if(double.TryParse(sVal, System.Globalization.NumberStyles.Any, GameData.FloatParseInfo, out numVal))
					{
						if(numberOnly)
						{
							if(numVal == 0.0)
							{
								continue;
							}

							string numString = numVal.ToString();
							bonus = GameData.Lang[bonus];
							// A %v placeholder in the localized text takes the number; otherwise
							// the number is appended after a space.
							if(bonus.Contains("%v"))
							{
								bonus = bonus.Replace("%v", numString);
							}
							else
							{
								bonus = bonus + " " + numString;
							}
						}
						else
						{
							if(numVal == 0.0)
							{
								continue;
							}
							numVal -= 1.0;
							if(numVal == 0.0)
							{
								continue;
							}
							if(numVal < 0.0)
							{
								numVal *= -1.0;
							}
							string numString = (numVal * 100.0).ToString();
							bonus = GameData.Lang[bonus];
							if(bonus.Contains("%v"))
							{
								bonus = bonus.Replace("%v", numString);
							}
							else
							{
								bonus = bonus + " " + numString;
							}
						}

						if(listup.Length > 0)
						{
							listup += "\n";
						}
						listup += bonus;
					}
					else if(!string.IsNullOrEmpty(sVal))
					{
						if(listup.Length > 0)
						{
							listup += "\n";
						}
						listup += GameData.Lang[sVal];
					}

				}
				upgradeBonuses.SetText(listup);
			}


			Dictionary<string, double> costs = PlayerResourcesContainer.DecodeResourceCosts(
				uptierLevel >= 0 ? GameData.Buildings[upgrade.UpgradeKey].build_cost_cell : GameData.Upgrades[upgrade.UpgradeKey].build_cost_cell, 0f);
			// Zero costs get no marker, and amounts are cast to int, dropping any fraction.
			foreach(KeyValuePair<string, double> pair in costs)
			{
				if(pair.Value != 0.0)
				{
					HUDResourceCostElement element = ObjectPool.GetFromPool(resourceMarkerPool).GetComponent<HUDResourceCostElement>();
					element.SetResource(pair.Key, (int)pair.Value);
					element.transform.SetParent(resourcesRequiredParent);
					_costElements.Add(element);
				}
			}

			// Runs on selection too, so missing requirements show before the player clicks.
			CheckUpgradeRequirements(upgrade);

			LayoutRebuilder.ForceRebuildLayoutImmediate(upgradeBonuses.transform.parent as RectTransform);
			LayoutRebuilder.ForceRebuildLayoutImmediate(upgradeName.transform.parent as RectTransform);
		}
		
		/// <summary>
		/// Returns false for any input type other than the three handled here.
		/// </summary>
		public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
		{
			if(type == INPT_Scroll2)
			{
				return Scroll2(context);
			}
			else if(type == INPT_OtherInput1)
			{
				return OtherInput1(context);
			}
			else if(type == INPT_OtherInput2)
			{
				return OtherInput2(context);
			}

			return false;
		}
		/// <summary>
		/// Scrolls on every phase of the action, not only on performed.
		/// </summary>
		private bool Scroll2(InputAction.CallbackContext context)
		{
			Vector2 scrollVect = context.ReadValue<Vector2>();
			ScrollDown(scrollVect.y);
			return true;
		}
		/// <summary>
		/// Acts only on performed, swapping focus between the active room's tier buttons and its
		/// tree.
		/// </summary>
		private bool OtherInput1(InputAction.CallbackContext context)
		{
			if(context.performed == false)
			{
				return false;
			}
			HUDButton button = roomUpgrades[activeRoom].GetButtonToSelect();
			Select(button, false);
			return true;
		}
		private bool OtherInput2(InputAction.CallbackContext context)
		{
			if(context.performed == false)
			{
				return false;
			}
			CycleRoom(1);
			return true;
		}
	}
}
