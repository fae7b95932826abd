/*
 * Shows the stock of one medicine type on the admission table and lets the player pick it as the
 * active treatment. Each frame it reads player 0's "<type>_medicine" resource into a counter,
 * adding the reserved amount in parentheses while any is reserved. While an error is active, the
 * counter alternates between red and white. Selecting a bottle first checks that the matching ward
 * is built. If the ward is missing, it sends a message and starts the blink. Otherwise it moves
 * this bottle to the shown slot and puts the previously chosen bottle, held in a static shared by
 * all bottles, back in its saved pose.
 */
using System.Text;
using Base;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    /// <summary>
    /// Class containing info on giving treatment on the Admission Table.
    /// </summary>
    public class MedicineBottle : WSUISelectable
    {
        // Fields
        [SerializeField] private string medicineType;
        [SerializeField] private TMP_Text counter;
        [SerializeField] private Transform currentBottlePosition;
        [SerializeField] private MeshRenderer icon;

        // Variables
        private PlayerHuman _player;
        /// <summary>
        /// Localized format string, filled with one argument: the localized name of the missing
        /// ward.
        /// </summary>
        private static readonly string WARD_NOT_BUILT_ERROR = "HUD_AdmissionInterior_WardNotBuilt";
        private string _medicine;
        private StringBuilder _countBuilder;
        private StringBuilder _reservedCountBuilder;
        /// <summary>
        /// Shared by every bottle, so at most one bottle sits at currentBottlePosition at a time.
        /// </summary>
        private static MedicineBottle _currentBottle;
        private Vector3 _defaultPosition;
        private Quaternion _defaultRotation;
        private Vector3 _defaultScale;
        /// <summary>
        /// Applied to the chosen bottle. The scale saved in Awake brings it back when another
        /// bottle is chosen.
        /// </summary>
        private static Vector3 _currentBottleScale = new Vector3(.6f, .6f, .6f);
        private bool _isBlinking;
        private float _blinkingTimer;
        /// <summary>
        /// Red lasts 0.2 s and white 0.3 s, so one cycle takes 0.5 s. The 2 s window set by
        /// ShowError gives about four red flashes.
        /// </summary>
        private static float _redBlinkTime = 0.2f;
        private static float _whiteBlinkTime = 0.3f;
        /// <summary>
        /// Time since the counter last changed color. ProcessBlink resets it on each change.
        /// </summary>
        private float _timeBetweenBlinks;

        /// <summary>
        /// Property for id of medicine - taken from legacy.
        /// </summary>
        public string Type => medicineType;

        public int ReservedMedicine { get; private set; }

        // Methods
        public override void Awake()
        {
            base.Awake();
            // Both builders are pre-filled with fixed templates that the fill calls in
            // SetCounterText write into. In "000(00)", indexes 4 to 5 are the digits inside the
            // parentheses, which is where the reserved count goes.
            _countBuilder = new StringBuilder(3);
            _countBuilder.Append("000");
            _reservedCountBuilder = new StringBuilder(7);
            _reservedCountBuilder.Append("000(00)");
            // An empty type falls back to "physical", giving the resource id "physical_medicine".
            // SelectBottle then checks the surgical ward through its default case.
            if (string.IsNullOrEmpty(medicineType))
            {
                medicineType = "physical";
            }

            _medicine = $"{medicineType}_medicine";
            // The pose is captured once here. Another bottle restores it when that bottle takes
            // the shown slot.
            _defaultPosition = transform.position;
            _defaultRotation = transform.rotation;
            _defaultScale = transform.localScale;
            _isBlinking = false;
        }

        /// <summary>
        /// Gets player for the first time, then performs per-frame tasks:
        /// namely, updates counter based on available medicine.
        /// </summary>
        private void Update()
        {
            // Player 0 is looked up on the first frame and cached. SetCounterText reads its
            // resources every frame after that.
            if (_player == null)
            {
                _player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            }
            SetCounterText();
            if (_isBlinking)
            {
                _blinkingTimer -= Time.deltaTime;
                _timeBetweenBlinks += Time.deltaTime;
                ProcessBlink();
                // After the 2 s window the counter is forced back to white, whichever phase it was
                // in.
                if (_blinkingTimer <= 0)
                {
                    _isBlinking = false;
                    counter.color = Color.white;
                }
            }
        }

        private void SetCounterText()
        {
            // The resource amount is truncated to an int before display.
            int medicineAmount = (int)_player.Resources.GetAmount(_medicine);
            if (ReservedMedicine > 0)
            {
                TextUtility.FillIntToStringBuilder(_reservedCountBuilder, medicineAmount, -1, 2);
                TextUtility.FillIntToStringBuilder(_reservedCountBuilder, ReservedMedicine, 4, 5);
                counter.SetText(_reservedCountBuilder);
            }
            else
            {
                TextUtility.FillIntToStringBuilder(_countBuilder, medicineAmount);
                counter.SetText(_countBuilder);
            }
        }

        public void ReserveMedicine(int count)
        {
            // Adds to the running reservation. Only Dispose sets it back to zero.
            ReservedMedicine += count;
        }

        public void ShowError()
        {
            _isBlinking = true;
            // Calling this again restarts the full 2 s window. The phase timer keeps its current
            // value.
            _blinkingTimer = 2f;
        }

        private void ProcessBlink()
        {
            // Only RGB is compared. A counter that starts white waits the 0.3 s white time before
            // its first red flash.
            if (counter.color.CompareRGB(Color.red))
            {
                if (_timeBetweenBlinks >= _redBlinkTime)
                {
                    counter.color = Color.white;
                    _timeBetweenBlinks = 0;
                }
            }
            else if (_timeBetweenBlinks >= _whiteBlinkTime)
            {
                counter.color = Color.red;
                _timeBetweenBlinks = 0;
            }
        }

        /// <summary>
        /// Medicine Bottle method - Selecting the bottle causes it to move to currentBottlePosition.
        /// The previously selected bottle is returned to its base position.
        /// </summary>
        public override void OnSelect()
        {
            // The bottle moves only if it is not already chosen and the admission table has
            // nothing selected. The bottle is deselected in every case, so it never stays in the
            // selection system.
            if (_currentBottle != this && MonoSingleton<AdmissionTableManager>.Instance.Selected == null)
            {
                SelectBottle();
            }

            Selection.Deselect();
        }

        private void SelectBottle()
        {
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            player.Selection.ClearSelection();
            string errorString = "";
            // "chemical" needs the chemical ward and "psychological" needs the psychological ward.
            // Any other type, including "physical", needs the surgical ward.
            switch (Type)
            {
                case "chemical":
                    if (player.Actors.FindBuildingRoom("hospital_chemical_ward") == null)
                    {
                        errorString = string.Format(Base.GameData.Lang[WARD_NOT_BUILT_ERROR], Base.GameData.Lang["hospital_chemical_ward_t1"]);
                    }
                    break;
                case "psychological":
                    if (player.Actors.FindBuildingRoom("hospital_psychological_ward") == null)
                    {
                        errorString = string.Format(Base.GameData.Lang[WARD_NOT_BUILT_ERROR], Base.GameData.Lang["hospital_psychological_ward_t1"]);
                    }
                    break;
                default:
                    if (player.Actors.FindBuildingRoom("hospital_surgical_ward") == null)
                    {
                        errorString = string.Format(Base.GameData.Lang[WARD_NOT_BUILT_ERROR], Base.GameData.Lang["hospital_surgical_ward_t1"]);
                    }
                    break;
            }
            // On error the bottle is not moved and _currentBottle keeps the previously chosen
            // bottle.
            if (!string.IsNullOrEmpty(errorString))
            {
                Events.UI.Other.OnAdmissionInteriorCommunicate.Invoke(errorString); 
                ShowError();
                return;
            }
            transform.position = currentBottlePosition.position;
            transform.rotation = currentBottlePosition.rotation;
            transform.localScale = _currentBottleScale;
            // The previous bottle gets back the position, scale and rotation saved in its Awake.
            if (_currentBottle != null)
            {
                _currentBottle.transform.position = _currentBottle._defaultPosition;
                _currentBottle.transform.localScale = _currentBottle._defaultScale;
                _currentBottle.transform.rotation = _currentBottle._defaultRotation;
            }

            _currentBottle = this;
        }

        public override void OnDeselect()
        {
        }

        /// <summary>
        /// Medicine bottle method - Turn off the outline of the current bottle when it is hovered.
        /// </summary>
        public override void OnHover()
        {
            // The outline is turned off only for the bottle already in the shown slot. Other
            // bottles keep the normal hover outline.
            if (_currentBottle == this)
            {
                Selection.ToggleOutline(false);
            }
        }

        public override void OnDehover()
        {
        }

        /// <summary>
        /// Method resets reserve to 0.
        /// </summary>
        public void Dispose()
        {
            ReservedMedicine = 0;
        }

        /// <summary>
        /// If the object is destroyed in any way, this needs to be as well.
        /// </summary>
        private void OnDestroy()
        {
            Dispose();
        }
    }
}
