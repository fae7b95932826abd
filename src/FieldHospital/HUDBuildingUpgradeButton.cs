/*
 * Drives one button in a building upgrade tree. It mirrors a room's upgrade state as active,
 * locked or in-progress visuals, shows a countdown while the upgrade builds, and forwards clicks
 * and selections to HUDBuildingUpgradesView. Initialize must run before Refresh or Update, since
 * both read the view and room ID it stores; for tier buttons it also rewrites the upgrade key.
 * Refresh runs on demand and whenever any upgrade finishes, while Update polls progress every
 * frame.
 */
using Base;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using System.Text;

// Attached to: PREFAB_HUDBuildingUpgradesButton
namespace FieldHospital
{
	[RequireComponent(typeof(HUDButton))]
	public class HUDBuildingUpgradeButton : MonoBehaviour, ICommunicateCallback
	{
		private static readonly int Selected = Animator.StringToHash("Selected");
		private static readonly int Clicked = Animator.StringToHash("Clicked");
		private static readonly int Finished = Animator.StringToHash("Finished");
		private static readonly int Shake = Animator.StringToHash("Shake");

		[SerializeField] private string upgradeKey = null;
		[SerializeField] private TMP_Text upgradeTimer = null;

		[SerializeField] private GameObject workerParent = null;
		[SerializeField] private Image workerFace = null;
		[SerializeField] private GameObject workerEnRoute = null;
		[SerializeField] private GameObject workerActive = null;

		[SerializeField] private Animator animator = null;
		[SerializeField] private Animator lockAnimator = null;

		public string UpgradeKey => upgradeKey;
		public HUDButton Button => _btn;

		/// <summary>
		/// A stored 0 counts as not yet read, so the tree position is parsed from the upgrade data
		/// on first access, and again on every access while it stays 0.
		/// </summary>
		public int Row
		{
			get
			{
				if(_dataRow == 0)
				{
					InitializePositionOnTree();
				}
				return _dataRow;
			}
		}
		public int Column
		{
			get
			{
				if(_dataColumn == 0)
				{
					InitializePositionOnTree();
				}
				return _dataColumn;
			}
		}
		public string RoomID => _roomID;
		public CallbackParam Param
		{
			get;
			private set;
		}

		private HUDButton _btn;
		private HUDBuildingUpgradesView _view;
		private string _roomID;
		private int _dataRow, _dataColumn;
		private int _uptierUpgrade;

		/// <summary>
		/// A five-character buffer reused every frame: the index arguments in UpdateProgress write
		/// the hours at 0 to 1 and the minutes at 3 to 4, keeping the colon at index 2.
		/// </summary>
		private StringBuilder _builder = new StringBuilder("99:59", 5);

		private void Awake()
		{
			_btn = GetComponent<HUDButton>();
		}
		private void OnEnable()
		{
			Events.Building.Upgrade.OnFinish += OnUpgradeFinished;
		}
		private void OnDisable()
		{
			Events.Building.Upgrade.OnFinish -= OnUpgradeFinished;
		}
		private void OnUpgradeFinished(BuildingRoom room, string upgrade)
		{
			Refresh();
		}
		private void Update()
		{
			UpdateProgress();
		}

		public void Refresh()
		{
			if(_btn != null)
			{
				_btn.SetActivityVisuals(ShouldBeActive());
			}
		}
		/// <summary>
		/// Returns whether an ordinary upgrade is owned or a tier button's tier is reached. When
		/// lockAnimator is set, it also shows the lock and blocks use of the button.
		/// </summary>
		private bool ShouldBeActive()
		{
			BuildingRoom room = _view.Building.FindRoom(_roomID, false);
			if(room == null)
			{
				return false;
			}
			if(lockAnimator)
			{
				GameData.DataRow_Upgrades dataRow = GameData.Upgrades[UpgradeKey];
				int tierPrereq = -1;
				bool blockUptier = false;
				// Among missing prerequisites, a _t1, _t2 or _t3 suffix sets the needed tier to 0,
				// 1 or 2, with the last such entry winning; any other missing entry blocks
				// outright. Example: with x_t2 missing, tierPrereq is 1, so a room at tier 0 stays
				// locked.
				foreach(string prerequisite in dataRow.prerequisites_cell)
				{
					if(room.HasParam(prerequisite) == false)
					{
						if(prerequisite.EndsWith("_t1"))
						{
							tierPrereq = 0;
						}
						else if(prerequisite.EndsWith("_t2"))
						{
							tierPrereq = 1;
						}
						else if(prerequisite.EndsWith("_t3"))
						{
							tierPrereq = 2;
						}
						else
						{
							blockUptier = true;
						}
					}
				}
				bool locked;
				// Tier buttons unlock one step ahead. The tier 2 button is locked at room tier 0
				// (0 + 1 < 2) and open at tier 1.
				if(_uptierUpgrade >= 0)
				{
					locked = room.UpgradeTier + 1 < _uptierUpgrade;
				}
				else
				{
					locked = room.UpgradeTier < tierPrereq || blockUptier;
				}

				lockAnimator.gameObject.SetActive(locked);
				_btn.ForceUnusable = locked;
			}
			if(_uptierUpgrade < 0)
			{
				return room.HasParam(UpgradeKey);
			}
			else
			{
				return room.UpgradeTier >= _uptierUpgrade;
			}
		}
		private void UpdateProgress()
		{
			BuildingRoom room = _view.Building.FindRoom(_roomID, false);
			bool upgrading = room && room.IsCurrentlyUpgrading(upgradeKey);

			// Acts only when the shown state disagrees with upgrading: the animator's Clicked
			// state if there is an animator, otherwise the timer's visibility.
			if((animator ?
				animator.GetCurrentAnimatorStateInfo(0).IsName("Clicked") != upgrading :
				upgradeTimer.gameObject.activeSelf != upgrading))
			{
				upgradeTimer.gameObject.SetActive(upgrading);
				if(animator)
				{
					animator.SetBool(Clicked, true);
				}
				if(room && (room.HasParam(upgradeKey) || (_uptierUpgrade >= 0 && room.UpgradeTier == _uptierUpgrade)))
				{
					_btn.SetActivityVisuals(true);
				}
			}
			// room may be null here; upgrading is then false, and the method returns before room
			// is used.
			if(!upgrading)
			{
				if(workerParent.activeSelf)
				{
					workerParent.SetActive(false);
				}
				return;
			}

			// Splits the remaining minutes: for example, 125 gives hours 2 and minutes 5, shown
			// with space-padded hours and zero-padded minutes.
			int upgradeTime = room.GetUpgradeRemainingTimeInMinutes(upgradeKey);
			int hours = upgradeTime / 60;
			upgradeTime %= 60;
			
			if(animator && hours <= 0 && upgradeTime <= 0)
			{
				animator.SetBool(Finished, true);
			}

			TextUtility.FillIntToStringBuilder(_builder, hours, 0, 1, false, ' ');
			TextUtility.FillIntToStringBuilder(_builder, upgradeTime, 3, 4, false, '0');

			upgradeTimer.SetText(_builder);
		}

		public void Initialize(HUDBuildingUpgradesView view, string roomID)
		{
			_view = view;
			_roomID = roomID;

			// For a tier upgrade, the key becomes the room ID plus _t and the tier plus one, so
			// tier 1 gives {roomID}_t2. Elsewhere the code treats a negative _uptierUpgrade as an
			// ordinary upgrade.
			if(BuildingRoom.IsTierUpgrade(UpgradeKey, out _uptierUpgrade))
			{
				upgradeKey = string.Format("{0}_t{1}", roomID, _uptierUpgrade + 1);
			}
		}
		public void OnClick()
		{
			if(lockAnimator != null && lockAnimator.gameObject.activeSelf)
			{
				lockAnimator.SetTrigger(Shake);
				return;
			}
			_view.OnUpgradeClick(this);
			UpdateProgress();
		}
		public void OnSelect()
		{
			// The selected animation plays only when unlocked, but the view is still notified, so
			// locked upgrades still show their details.
			if(lockAnimator == null || !lockAnimator.gameObject.activeSelf)
			{
				if(animator)
				{
					animator.SetBool(Selected, true);
				}
			}
			_view.OnUpgradeSelect(this);
		}
		public void OnDeselect()
		{
			if(animator)
			{
				animator.SetBool(Selected, false);
			}
		}
		
		private void InitializePositionOnTree()
		{
			GameData.DataRow_Upgrades dataRow = GameData.Upgrades[upgradeKey];
			string[] position = dataRow.tree_position_cell;

			_dataRow = int.Parse(position[0]);
			_dataColumn = int.Parse(position[1]);
		}
		public void OnCallback(string marker)
		{

		}
	}
}
