/*
 * Drives one node of an upgrade tree screen. It works out whether its upgrade is locked, buyable,
 * owned or being built, and paints its art, progress ring, countdown timer and the lines to
 * neighbouring nodes to match. Initialize must run first, because the room lookups behind
 * IsUpgrading and the timer go through the view and room ID it stores. Shared events keep all
 * buttons in step: a finished upgrade makes every button Refresh, and Refresh broadcasts a fill
 * value that each button filters by its own key. A divided button stands in for a pair of
 * alternative full buttons and swaps itself for the chosen one once that upgrade is owned.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Base;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace FieldHospital
{
    [RequireComponent(typeof(HUDButton))]
    public class CUIUpgradeButton : MonoBehaviour, ICommunicateCallback
    {
        [SerializeField]
        private string upgradeKey;

        [SerializeField]
        private Image mainArtImage;

        [SerializeField]
        private TMP_Text upgradeTimer;

        [SerializeField]
        private Image upgradeRing;

        [SerializeField]
        private Image fillOfUpgrade;

        [SerializeField]
        private GameObject workerParent;

        [SerializeField]
        private Image workerFace;

        [SerializeField]
        private GameObject workerEnRoute;

        [SerializeField]
        private GameObject workerActive;

        [SerializeField]
        private Animator animator;

        [SerializeField]
        private Animator lockAnimator;

        [SerializeField]
        private GameObject choosenGlow;

        [SerializeField]
        private CUIDivUpgradeButton divButton;

        [SerializeField]
        private CUIUpgradeButton fullButton;

        [SerializeField]
        private bool divided;

        /// <summary>
        /// Entries pair a neighbouring button with the line segments drawn to it; AddConnection
        /// keeps at most one entry per neighbour.
        /// </summary>
        [SerializeField]
        private List<Connection> connectionsIn = new List<Connection>();

        [SerializeField]
        private List<Connection> connectionsOut = new List<Connection>();

        [SerializeField]
        private Material lockedMaterial;

        [SerializeField]
        private Material unlockedMaterial;

        public string UpgradeKey => upgradeKey;

        public CUIUpgradeButton FullButton => fullButton;

        public bool Divided => divided;

        public HUDButton Button => _btn;

        public string RoomID => _roomID;

        public float CurrentFill => currentFill;

        public Image MainArt => mainArtImage;

        public List<Connection> ConnectionsIn => connectionsIn;

        public List<Connection> ConnectionsOut => connectionsOut;

        public bool AvailableToBuy => _availableToBuy;

        public bool Blocked => _blocked;

        /// <summary>
        /// True only for a divided button whose key matches the first full button of its divided
        /// group.
        /// </summary>
        public bool IsLeft => divided && upgradeKey == divButton.FirstFullButton.upgradeKey;

        /// <summary>
        /// Falls back to a shared default name when no key is set.
        /// </summary>
        public string LocalisedName => GameData.Lang[string.IsNullOrEmpty(upgradeKey) ? "default_upgrade_name" : upgradeKey];

        /// <summary>
        /// The description is looked up under the key with a "_desc" suffix, or a shared default
        /// when no key is set.
        /// </summary>
        public string LocalisedDescription => GameData.Lang[string.IsNullOrEmpty(upgradeKey) ? "default_upgrade_description" : upgradeKey + "_desc"];

        /// <summary>
        /// Every ownership check in this class reads the metadata of player agent 0.
        /// </summary>
        private PlayerGameAgent Player => PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

        public CallbackParam Param { get; private set; }

        private void Awake()
        {
            _btn = GetComponent<HUDButton>();
            // Subscribed in Awake and removed in OnDestroy, so destroyed buttons stop receiving
            // these events.
            Events.Building.Upgrade.OnFinish += OnUpgradeFinished;
            Events.Building.Upgrade.OnButtonUpdate += UpdateFillUpgrade;
        }

        private void OnDestroy()
        {
            Events.Building.Upgrade.OnFinish -= OnUpgradeFinished;
            Events.Building.Upgrade.OnButtonUpdate -= UpdateFillUpgrade;
        }

        /// <summary>
        /// OnButtonUpdate reaches every subscribed button, so each one ignores values meant for
        /// other keys and stores only its own fill.
        /// </summary>
        private void UpdateFillUpgrade(float value, string upgradeName)
        {
            if (UpgradeKey != upgradeName)
            {
                return;
            }

            currentFill = value;
            fillOfUpgrade.fillAmount = currentFill;
        }
        /// <summary>
        /// Assigns the other button's list references rather than copying them, so both buttons
        /// share the same lists and later additions through either are seen by both.
        /// </summary>
        public void CopyConnections(CUIUpgradeButton button)
        {
            connectionsIn = button.ConnectionsIn;
            connectionsOut = button.ConnectionsOut;
        }

        public void SetDivided(bool state)
        {
            divided = state;
        }

        /// <summary>
        /// Adds a line segment to the entry for upgradeButton in the chosen direction, creating
        /// that entry when none exists. Adding through the foreach copy of the struct works because
        /// the list inside it is a shared reference.
        /// </summary>
        public void AddConnection(CUIUpgradeButton upgradeButton, CUIUpgradeConnection connection, bool isOutConnection)
        {
            bool contain = false;
            if (isOutConnection)
            {
                foreach (var connectionOut in connectionsOut)
                {
                    if (connectionOut.button == upgradeButton)
                    {
                        connectionOut.connectionsToButton.Add(connection);
                        contain = true;
                    }
                }
            }
            else
            {
                foreach (var connectionIn in connectionsIn)
                {
                    if (connectionIn.button == upgradeButton)
                    {
                        connectionIn.connectionsToButton.Add(connection);
                        contain = true;
                    }
                }
            }

            if (!contain)
            {
                List<CUIUpgradeConnection> lines = new List<CUIUpgradeConnection>();
                lines.Add(connection);
                if (isOutConnection)
                {
                    connectionsOut.Add(new Connection()
                    {
                        button = upgradeButton,
                        connectionsToButton = lines
                    });
                }
                else
                {
                    connectionsIn.Add(new Connection()
                    {
                        button = upgradeButton,
                        connectionsToButton = lines
                    });
                }
            }
        }

        /// <summary>
        /// Every button refreshes on any finished upgrade, since one purchase can change the lock
        /// state and lines of others; only the button whose key finished goes on to collapse its
        /// divided group.
        /// </summary>
        private void OnUpgradeFinished(BuildingRoom room, string upgrade)
        {
            Refresh();
            if (UpgradeKey != upgrade)
            {
                return;
            }

            if (divButton != null)
            {
                // The full button is shown undivided only if it carries the same key that just
                // finished.
                if (fullButton != null && fullButton.UpgradeKey == upgrade)
                {
                    fullButton.SetDivided(false);
                    fullButton.gameObject.SetActive(true);
                }

                divButton.gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            UpdateProgress();
        }

        /// <summary>
        /// Brings visibility, materials, fill and line colours in line with the player's metadata,
        /// where a value of 1 for a key is treated as owned.
        /// </summary>
        public void Refresh()
        {
            if (divided)
            {
                // While neither alternative of the group is owned, the divided button stays
                // visible, rechecks its lock state and keeps both full buttons hidden.
                if (Player.Metadata[divButton.FirstFullButton.UpgradeKey] != 1 && Player.Metadata[divButton.SecondFullButton.UpgradeKey] != 1)
                {
                    gameObject.SetActive(true);
                    divButton.CheckUnlocked();
                    divButton.FirstFullButton.gameObject.SetActive(false);
                    divButton.SecondFullButton.gameObject.SetActive(false);
                }

                // Once this key is owned the group collapses: both alternatives hide, fullButton
                // (if set) is shown undivided and the divided container is hidden.
                if (Player.Metadata[UpgradeKey] == 1)
                {
                    divButton.FirstFullButton.gameObject.SetActive(false);
                    divButton.SecondFullButton.gameObject.SetActive(false);
                    if (fullButton != null)
                    {
                        fullButton.SetDivided(false);
                        fullButton.gameObject.SetActive(true);
                    }

                    divButton.gameObject.SetActive(false);
                }
            }
            else
            {
                if (!gameObject.activeInHierarchy)
                {
                    gameObject.SetActive(true);
                }

                if (_btn != null)
                {
                    _btn.SetActivityVisuals(IsUnlocked());
                }

                // Broadcasts 1 for owned and 0 otherwise; UpdateFillUpgrade on every subscribed
                // button receives it and keeps only the value for its own key.
                if (Player.Metadata[UpgradeKey] == 1)
                {
                    Events.Building.Upgrade.OnButtonUpdate.Invoke(1, UpgradeKey);
                }
                else
                {
                    Events.Building.Upgrade.OnButtonUpdate.Invoke(0, UpgradeKey);
                }
            }

            // Owned upgrades get the unlocked material and a visible ring; all others get the
            // locked material and a hidden ring.
            if (Player.Metadata[UpgradeKey] == 1)
            {
                mainArtImage.material = unlockedMaterial;
                upgradeRing.material = unlockedMaterial;
                if (!upgradeRing.gameObject.activeSelf)
                {
                    upgradeRing.gameObject.SetActive(true);
                }
            }
            else
            {
                if (upgradeRing.gameObject.activeSelf)
                {
                    upgradeRing.gameObject.SetActive(false);
                }

                mainArtImage.material = lockedMaterial;
                upgradeRing.material = lockedMaterial;
            }

            CheckConnections();
        }

        /// <summary>
        /// Decides whether the upgrade may be bought now and, as a side effect, applies that to the
        /// button state and colours. A "Blocked" entry in TempData locks it outright, a missing
        /// room locks it, and the next tier upgrade for the room is open without prerequisites.
        /// </summary>
        public bool IsUnlocked()
        {
            var room = Player.Actors.FindBuildingRoom(RoomID,true);
            bool locked = TempData.GetString(UpgradeKey) == "Blocked";
            if (!locked)
            {
                if (room != null)
                {
                    // Example: a room at UpgradeTier 2 opens the tier 3 upgrade; any other tier
                    // falls through to the prerequisite check.
                    if (BuildingRoom.IsTierUpgrade(UpgradeKey, out int upgradeTier) && room.UpgradeTier + 1 == upgradeTier)
                    {
                        locked = false;
                    }
                    else
                    {
                        var dataRow = GameData.Upgrades[UpgradeKey];
                        var prerequisites = dataRow.prerequisites_cell;
                        int count = 0;
                        // A single empty prerequisite means none are listed; count then becomes 1
                        // only when the upgrade is already owned, so against a length of 1 it
                        // stays locked unless owned.
                        if (prerequisites.Length == 1 && string.IsNullOrEmpty(prerequisites[0]))
                        {
                            count += Player.Metadata[UpgradeKey] == 1 ? 1 : 0;
                        }
                        else
                        {
                            foreach (var item in prerequisites)
                            {
                                // Entries starting with "-" count as met. Example: prerequisites
                                // "a" and "-b" with "a" owned give a count of 2, equal to the
                                // length, so the upgrade is unlocked.
                                if (item.StartsWith("-"))
                                {
                                    count++;
                                }
                                else if (Player.Metadata[item] == 1)
                                {
                                    count++;
                                }
                            }
                        }

                        locked = count < prerequisites.Length;
                    }
                }
                else
                {
                    locked = true;
                }
            }

            _btn.ForceUnusable = locked;

            // Available means unlocked and not yet owned; blocked means unlocked with a metadata
            // value of 2.
            _availableToBuy = !locked && !(Player.Metadata[UpgradeKey] == 1);
            _blocked = !locked && Player.Metadata[UpgradeKey] == 2;
            mainArtImage.color = locked ? lockedColor : availableColor;
            upgradeRing.color = locked ? lockedColor : availableColor;

            if (_btn != null)
            {
                _btn.SetActivityVisuals(locked);
            }

            return !locked;
        }

        /// <summary>
        /// Hashed once so animator parameter calls avoid hashing the string each time.
        /// </summary>
        private static readonly int Selected = Animator.StringToHash("Selected");
        private static readonly int Clicked = Animator.StringToHash("Clicked");
        private static readonly int Finished = Animator.StringToHash("Finished");
        private static readonly int Shake = Animator.StringToHash("Shake");

        /// <summary>
        /// Line colours for the idle view; the select colours below mark owned, buyable and locked
        /// neighbours while this button is highlighted.
        /// </summary>
        private Color viewToUnlocked = new Color(0.9f, 0.9f, 0.9f, 1.0f);
        private Color viewToLocked = new Color(0.6f, 0.6f, 0.6f, 1.0f);
        private Color selectToUnlocked = new Color(0.0f, 0.5f, 0.0f, 1.0f);
        private Color selectToBuy = new Color(0.9f, 0.5f, 0.0f, 1.0f);
        private Color selectToLocked = new Color(0.8f, 0.0f, 0.0f, 1.0f);

        /// <summary>
        /// Tints for the art and ring: white when unlocked, grey when locked.
        /// </summary>
        private Color availableColor = new Color(1,1,1,1);
        private Color lockedColor = new Color(0.4f, 0.4f, 0.4f, 1);
        

        private HUDButton _btn;
        private CUIUpgrades _view;
        private string _roomID;
        private int _dataRow;
        private int _dataColumn;
        private int _uptierUpgrade;
        private float currentFill;
        private bool _availableToBuy;
        private bool _blocked;

        /// <summary>
        /// Reused five-character timer buffer whose digits are overwritten in place, so no new
        /// string is built per frame.
        /// </summary>
        private StringBuilder _builder = new StringBuilder("99:59", 5);


        /// <summary>
        /// Called every frame from Update. For a divided button the timer container follows the
        /// divided group's upgrade state, while the ring and worker visuals follow this button's
        /// own upgrade.
        /// </summary>
        private void UpdateProgress()
        {
            bool needToEnable = divided ? IsDivUpgrading() : IsUpgrading();
            
            bool isUpgrading = IsUpgrading();
            var parent = upgradeTimer.transform.parent.gameObject;
            if (parent.activeSelf != needToEnable)
            {
                parent.SetActive(needToEnable);
            }

            // Not upgrading: hide the ring and worker visuals and skip the timer.
            if (isUpgrading == false)
            {
                if (upgradeRing.gameObject.activeSelf)
                {
                    upgradeRing.gameObject.SetActive(false);
                }
                
                if (workerParent.activeSelf)
                {
                    workerParent.SetActive(false);
                }
                
                return;
            }

            if (!upgradeRing.gameObject.activeSelf)
            {
                upgradeRing.gameObject.SetActive(true);
            }


            // The value is split by 60 into two fields: 125 gives 2 and 5, written into the slots
            // at positions 0–1 and 3–4 of the buffer, with the second field padded with '0'.
            var time = GetRemainingTime();

            int min = time / 60;
            time %= 60;
            TextUtility.FillIntToStringBuilder(_builder, min, 0, 1, false);
            TextUtility.FillIntToStringBuilder(_builder, time, 3, 4, false, '0');
            upgradeTimer.SetText(_builder);
        }

        public bool IsUpgrading()
        {
            var room = _view.FindBuildingRoom(_roomID);
            // False when the view finds no room for this button's room ID.
            return room && room.IsCurrentlyUpgrading(upgradeKey);
        }

        public bool IsDivUpgrading()
        {
            return divButton != null && divButton.IsUpgrading();
        }

        public int GetRemainingTime()
        {
            // Unlike IsUpgrading, this and GetUpgradeProgressPercent do not check for a missing
            // room, so a room must exist for the ID.
            return _view.FindBuildingRoom(_roomID).GetUpgradeRemainingTimeInMinutes(upgradeKey);
        }

        public float GetUpgradeProgressPercent()
        {
            return _view.FindBuildingRoom(_roomID).GetUpgradeProgressPercent(upgradeKey);
        }

        /// <summary>
        /// Stores the view and resolves which room this upgrade belongs to: the value paired with
        /// the first "addRoom" parameter, or related_buildings when there is none.
        /// </summary>
        public void Initialize(CUIUpgrades view)
        {
            _view = view;

            // The parameter names are copied into a pooled list, which goes back to the pool once
            // the search ends.
            var list = ObjectPool.GetFromGenericPool<List<string>>();
            list.AddRange(GameData.Upgrades[UpgradeKey].param_cell);

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == "addRoom")
                {
                    _roomID = GameData.Upgrades[UpgradeKey].value_cell[i];
                    break;
                }
            }

            if (string.IsNullOrEmpty(_roomID))
            {
                _roomID = GameData.Upgrades[UpgradeKey].related_buildings;
            }

            ObjectPool.ReturnToGenericPool(list);
        }

        public void OnHold()
        {
        }

        public void OnClick()
        {
        }

        /// <summary>
        /// Selection notifies the view, highlights the lines to and from this button and updates
        /// the timer at once instead of waiting for the next frame.
        /// </summary>
        public void OnSelect()
        {
            _view.OnUpgradeSelect(this);
            _view.RefreshDescription(this);
            _view.CheckConnectionsOfUpgrade(this);
            SwitchConnections(true);
            UpdateProgress();
        }

        /// <summary>
        /// Clears the animator flag, resets the line colours and lets the view restore its previous
        /// selection.
        /// </summary>
        public void OnDeselect()
        {
            if (animator)
            {
                animator.SetBool(Selected, false);
            }

            SwitchConnections(false);
            _view.RestoreLastSelectedButton();
            _view.CancelUpgradeSelection();
        }

        public void SwitchConnections(bool visable)
        {
            ShowConnections(visable);
        }

        public void OnCallback(string marker)
        {
        }

        /// <summary>
        /// Toggles the glow and the line highlight together.
        /// </summary>
        public void SetChoosen(bool isSelected)
        {
            choosenGlow.SetActive(isSelected);
            ShowConnections(isSelected);
        }

        /// <summary>
        /// Highlighting colours each incoming and outgoing entry by its neighbour's state;
        /// un-highlighting recolours this button's outgoing lines and, through each incoming
        /// neighbour, the lines leading here.
        /// </summary>
        private void ShowConnections(bool isSelected = false)
        {
            if (isSelected)
            {
                foreach (var connectionIn in connectionsIn)
                {
                    CheckSelectedConnection(connectionIn);
                }

                foreach (var connectionOut in connectionsOut)
                {
                    CheckSelectedConnection(connectionOut);
                }
            }
            else
            {
                CheckConnections(true);
            }
        }

        /// <summary>
        /// Sorts the neighbour into one of three buckets (owned, buyable or locked), then draws its
        /// lines in the matching select colour, wide and on top. A divided neighbour is coloured
        /// only while its divided container is active, and then only as buyable or locked.
        /// </summary>
        private void CheckSelectedConnection(Connection conn)
        {
            List<Connection> unlocked = ObjectPool.GetFromGenericPool<List<Connection>>();
            List<Connection> locked = ObjectPool.GetFromGenericPool<List<Connection>>();
            List<Connection> available = ObjectPool.GetFromGenericPool<List<Connection>>();
            if (conn.button.Divided)
            {
                if (conn.button.divButton.gameObject.activeInHierarchy)
                {
                    if (conn.button.divButton.AvalilableToBuy)
                    {
                        available.Add(conn);
                    }
                    else
                    {
                        locked.Add(conn);
                    }
                }
            }
            else
            {
                bool full = false;
                if (Player.Metadata[conn.button.UpgradeKey] == 1)
                {
                    unlocked.Add(conn);
                    full = true;
                }

                if (!full)
                {
                    if (conn.button.AvailableToBuy)
                    {
                        available.Add(conn);
                    }
                    else
                    {
                        locked.Add(conn);
                    }
                }
            }

            foreach (var item in unlocked)
            {
                SetConnectionColor(item.connectionsToButton, selectToUnlocked, true, true);
            }

            foreach (var item in locked)
            {
                SetConnectionColor(item.connectionsToButton, selectToLocked, true, true);
            }

            foreach (var item in available)
            {
                SetConnectionColor(item.connectionsToButton, selectToBuy, true, true);
            }

            ObjectPool.ReturnToGenericPool(locked);
            ObjectPool.ReturnToGenericPool(available);
            ObjectPool.ReturnToGenericPool(unlocked);
        }

        /// <summary>
        /// Colours outgoing lines by whether their target is owned: locked targets get the darker
        /// grey first, then owned targets get the lighter grey and move to the end of the sibling
        /// order so they render above the locked lines.
        /// </summary>
        private void CheckConnections(bool checkConnectionIn = false)
        {
            var player = PlayersManager.GetPlayerAgent(0);
            List<Connection> unlocked = ObjectPool.GetFromGenericPool<List<Connection>>();
            List<Connection> locked = ObjectPool.GetFromGenericPool<List<Connection>>();
            foreach (var conn in connectionsOut)
            {
                if (Player.Metadata[conn.button.UpgradeKey] == 1)
                {
                    unlocked.Add(conn);
                }
                else
                {
                    locked.Add(conn);
                }
            }

            // Incoming neighbours recolour their own outgoing lines, which include the lines to
            // this button, clearing any highlight left from selection.
            if (checkConnectionIn)
            {
                foreach (var conn in connectionsIn)
                {
                    conn.button.CheckConnections();
                }
            }

            foreach (var item in locked)
            {
                SetConnectionColor(item.connectionsToButton, viewToLocked);
            }

            foreach (var item in unlocked)
            {
                SetConnectionColor(item.connectionsToButton, viewToUnlocked, true);
            }

            ObjectPool.ReturnToGenericPool(unlocked);
            ObjectPool.ReturnToGenericPool(locked);
        }

        /// <summary>
        /// Applies one colour to every segment; isSelected picks the wide or thin line, and setLast
        /// moves the segment to the end of its parent's children so it renders above earlier
        /// siblings.
        /// </summary>
        private void SetConnectionColor(List<CUIUpgradeConnection> connections, Color color, bool setLast = false, bool isSelected = false)
        {
            foreach (var item in connections)
            {
                if (setLast)
                {
                    item.transform.SetAsLastSibling();
                }

                item.SetLineColor(color);
                item.ChangeActive(isSelected);
            }
        }

        /// <summary>
        /// Pairs a neighbouring button with the line segments drawn to it.
        /// </summary>
        [Serializable]
        public struct Connection
        {
            public CUIUpgradeButton button;
            public List<CUIUpgradeConnection> connectionsToButton;
        }
    }
}
