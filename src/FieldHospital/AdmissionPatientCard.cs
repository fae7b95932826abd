/*
 * Drives a draggable admission-table card that shows one wounded patient's injury, treatment cost,
 * time estimate, odds and the player's decision. The card owns two CardDetails layouts, one for
 * the unassigned state and one for a doctor's row; the SetState methods keep one shown and the
 * other hidden, and the card's collider width follows whichever is shown. AssignPatient fills both
 * layouts from the patient's first healable injury. Later edits, such as special-operation toggles
 * and box moves, write parameters and history entries onto the patient and then refresh the
 * layouts. Moving the card between denied, pending and doctor boxes raises gameplay events,
 * rewrites medical-history entries and asks the table manager to recompute reserved resources and
 * counters.
 */
using Base;
using static Base.GameData;
using FSM;
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class AdmissionPatientCard : PatientCard
    {
        #region Nested Classes

        /// <summary>
        /// One visual layout of the card. Many references may be left empty for elements a layout
        /// lacks, and SetData checks those before writing. The background, name, procedure time,
        /// state watermark, energy and success markers and the combat power markers are used
        /// directly, so they must be assigned.
        /// </summary>
        [Serializable]
        public class CardDetails
        {
            [SerializeField] private GameObject parent = null;

            [SerializeField] private Transform background = null;
            [SerializeField] private TMP_Text name = null;
            [SerializeField] private MeshRenderer resourceIcon = null;
            [SerializeField] private Image resourceIconImage = null;
            [SerializeField] private TMP_Text procedureCost = null;
            [SerializeField] private TMP_Text procedureTime = null;
            [SerializeField] private PhotoFrame image = null;
            [SerializeField] private MeshRenderer woundIcon = null;
            [SerializeField] private Image woundIconImage = null;
            [SerializeField] private Watermark stateWatermark = default;
            [SerializeField] private Watermark decisionWatermark = default;
            /// <summary>
            /// Forwarded unchanged as the last argument of GetOperationChance and both
            /// GetOperationEventChance calls in SetData.
            /// </summary>
            [SerializeField] private bool ecxludeModifiers = false;
            [SerializeField] private OperationDataMarker energyCostMarker = default;
            [SerializeField] private OperationDataMarker successChanceMarker = default;
            [SerializeField] private OperationDataMarker complicationChanceMarker = default;
            [SerializeField] private OperationDataMarker simplificationChanceMarker = default;
            [SerializeField] private GameObject specialOperationWatermark = null;
            [SerializeField] private TMP_Text specialOperationText = null;
            [SerializeField] private GameObject operationInProgressWatermark = null;

            /// <summary>
            /// Tints for the wound and resource icons, chosen by injury type in SetData; serialized
            /// values replace these defaults.
            /// </summary>
            [SerializeField] private Color redColor = new Color(1, 0, 0);
            [SerializeField] private Color greenColor = new Color(0, 1, 0);
            [SerializeField] private Color blueColor = new Color(0, 0, 1);
            [SerializeField] private Color diseaseColor = new Color(1, 1, 0);

            [SerializeField] private Transform additionalInfoParent = null;
            [SerializeField] private Transform additionalInfoShownTarget = null;
            [SerializeField] private TMP_Text additionalInfoText = null;
            [SerializeField] private TMP_Text additionalInfoTextShort = null;
            [SerializeField] private GameObject willBeDeadIcon = null;
            [SerializeField] private GameObject vipMarker = null;
            [SerializeField] private GameObject[] combatPowerMarkers = null;

            [SerializeField] private TMP_Text debugText = null;

            /// <summary>
            /// Reusable builders for the cost text, shared by every card. SetData picks the one
            /// whose length matches the digit count and overwrites it just before passing it to
            /// SetText, so no new builder is made per refresh.
            /// </summary>
            private static StringBuilder _builderSingleDigit = new StringBuilder("9",1);
            private static StringBuilder _builderDoubleDigit = new StringBuilder("99", 2);

            /// <summary>
            /// Localized time-estimate templates and the index of their % placeholder, shared by
            /// all cards. SetData rebuilds them only when the current language differs from
            /// _lastLanguage.
            /// </summary>
            private static StringBuilder _builderTime1Digit;
            private static int _oneDigitMarker;
            private static StringBuilder _builderTime2Digits;
            private static int _twoDigitsMarker;

            /// <summary>
            /// Last patient passed to SetData; RefreshData reuses it and Dispose clears it.
            /// </summary>
            private ActorHuman _patient = null;
            private static string _lastLanguage = null;

            /// <summary>
            /// Local positions captured once by SaveOriginalPos, so ResetPositions can put elements
            /// back before a new random placement and each randomization starts from the same base.
            /// </summary>
            private Vector3 imageOrginalPos;
            private Vector3 woundIconOrginalPos;
            private Vector3 stateStampOrginalPos;

            /// <summary>
            /// Cast with as, so this is null if the additional info text does not sit on a
            /// RectTransform.
            /// </summary>
            public RectTransform PatientInfoRect => additionalInfoText.transform as RectTransform;

            public ActorHuman Patient { get { return _patient; } }

            private Transform ImagePos => image.transform;

            /// <summary>
            /// Uses the 3D wound icon when one is assigned, otherwise the UI image; if neither is
            /// set, reading this fails.
            /// </summary>
            private Transform WoundIconPos => woundIcon ? woundIcon.transform : woundIconImage.transform;

            private Transform StateStampPos => stateWatermark.Renderer.transform;

            /// <summary>
            /// A row of pips for one operation statistic, plus an optional description label. is2D
            /// selects whether the renderer array or the UI image array is used; the other array is
            /// ignored.
            /// </summary>
            [Serializable]
            public struct OperationDataMarker
            {
                [SerializeField] private Renderer[] marks;
                [SerializeField] private Image[] marks2D;
                [SerializeField] private TMP_Text description;
                [SerializeField] private bool is2D;

                /// <summary>
                /// Inactive pips use the same RGB as active ones at half alpha, so only
                /// transparency tells them apart.
                /// </summary>
                private static readonly Color ACTIVE_COLOR = new Color(49.98f / 255f, 20.98f / 255f, 19f / 255f);
                private static readonly Color INACTIVE_COLOR = new Color(49.98f / 255f, 20.98f / 255f, 19f / 255f, 0.5f);

                /// <summary>
                /// One property block shared by every marker and created on first 3D use. It is
                /// reloaded from each renderer before the colour is set, so that renderer's other
                /// overrides are kept.
                /// </summary>
                private static MaterialPropertyBlock _block;

                /// <summary>
                /// Lights pips from index 0 up to and including mark and dims the rest. Example:
                /// with five pips and mark 2, pips 0, 1 and 2 are active and pips 3 and 4 are
                /// dimmed; a mark of -1 dims all of them, and a mark at or above the count lights
                /// all of them.
                /// </summary>
                public void SetData(int mark, string desc)
                {
                    if(!is2D)
                    {
                        if(_block == null)
                        {
                            _block = new MaterialPropertyBlock();
                        }

                        for (int i = 0; i < marks.Length; i++)
                        {
                            marks[i].GetPropertyBlock(_block);
                            _block.SetColor("_UnlitColor", mark >= i ? ACTIVE_COLOR : INACTIVE_COLOR);
                            marks[i].SetPropertyBlock(_block);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < marks2D.Length; i++)
                        {
                            marks2D[i].color = i <= mark ? ACTIVE_COLOR : INACTIVE_COLOR;
                        }
                    }

                    // The description label is optional; when it is absent the text is dropped.
                    if (description)
                    {
                        description.SetText(desc);
                    }
                }

                /// <summary>
                /// True when the array for the chosen mode has at least one pip; SetData uses this
                /// to skip markers a layout does not have.
                /// </summary>
                public bool IsValid
                {
                    get
                    {
                        if(!is2D)
                        {
                            return marks != null && marks.Length > 0;
                        }
                        else
                        {
                            return marks2D != null && marks2D.Length > 0;
                        }
                    }
                }
            }

            /// <summary>
            /// Called once from the card's Awake, before any SetData randomizes positions. The
            /// image and the state stamp are skipped when absent, but the wound icon position is
            /// always read, so a layout needs one form of wound icon.
            /// </summary>
            public void SaveOriginalPos()
            {
                if(image != null)
                {
                    imageOrginalPos = ImagePos.localPosition;
                }

                woundIconOrginalPos = WoundIconPos.localPosition;
                if(stateWatermark.IsValid)
                {
                    stateStampOrginalPos = StateStampPos.localPosition;
                }
            }

            private void ResetPositions()
            {
                if(image != null)
                {
                    ImagePos.localPosition = imageOrginalPos;
                }

                WoundIconPos.localPosition = woundIconOrginalPos;

                if (stateWatermark.IsValid)
                {
                    StateStampPos.localPosition = stateStampOrginalPos;
                }
            }

            /// <summary>
            /// The background's X scale serves as the layout width; the card copies it into its
            /// drag collider and returns it from GetCardWidth.
            /// </summary>
            public float GetWidth()
            {
                return background.localScale.x;
            }

            /// <summary>
            /// Shows or hides the whole layout through its parent object; the card's CurrentDetails
            /// reads this to decide which layout is current.
            /// </summary>
            public bool Active { 
                get
                {
                    return parent.activeSelf;
                }
                set
                {
                    parent.SetActive(value);
                }
            }

            /// <summary>
            /// Meant to be called every frame. Each call moves the info panel at most
            /// Time.unscaledDeltaTime units toward the shown Y, or back to 0, with X forced to 0
            /// and Z kept. The panel therefore slides at one unit per second of real time and keeps
            /// moving while time scale is zero. Example: at 60 fps each call moves it about 0.0167
            /// units. Nothing happens when the layout has no info panel.
            /// </summary>
            public void UpdateAdditionalInfo(bool shouldBeVisible)
            {
                if(additionalInfoParent == null)
                {
                    return;
                }

                float targetY = shouldBeVisible ? additionalInfoShownTarget.localPosition.y : 0;

                additionalInfoParent.localPosition = Vector3.MoveTowards(additionalInfoParent.localPosition,
                    new Vector3(0, targetY, additionalInfoParent.localPosition.z), Time.unscaledDeltaTime);
            }

            /// <summary>
            /// SetActive is only called when the requested state differs, so calling this every
            /// frame avoids repeated activation calls.
            /// </summary>
            public void UpdateOperationInfo(bool shouldBeVisible)
            {
                if(operationInProgressWatermark.activeSelf != shouldBeVisible)
                {
                    operationInProgressWatermark.SetActive(shouldBeVisible);
                }
            }

            public void Dispose()
            {
                _patient = null;
            }

            /// <summary>
            /// Fills every element of this layout from the patient's first healable injury and from
            /// the doctor the table manager assigns to them. setRandomPositions re-scatters the
            /// image, wound icon and stamp, and includeDescription and ignoreResistance are
            /// forwarded to the injury queries.
            /// </summary>
            public void SetData(ActorHuman patient, bool setRandomPositions = false, bool includeDescription = false, bool ignoreResistance = false)
            {
                _patient = patient;

                ActorStateInjury injury = patient.GetFirstHealableState();

                // With no healable injury every label keeps its previous content; only the stored
                // patient reference is updated, so RefreshData can try again later.
                if(injury == null)
                {
                    return;
                }

                name.SetText(patient.ToStringShort());

                if (image != null)
                {
                    image.SetAvatar(patient, true);
                }

                if (woundIcon)
                {
                    // Civilians always show the generic civilian wound art instead of the
                    // injury-specific icon, while the tint below still follows the injury type.
                    if(!patient.IsJob("civilian"))
                    {
                        woundIcon.material.mainTexture = IconContainer.FindWoundTexture(injury.StateID);
                    }
                    else
                    {
                        woundIcon.material.mainTexture = IconContainer.FindWoundTexture("civilianWound");
                    }
                    // Tint by injury type from the shared Injuries table: chemical is green,
                    // psychological is blue, disease uses diseaseColor and any other type is red.
                    woundIcon.material.color = Injuries[injury.StateID].type switch
                    {
                        "chemical" => greenColor,
                        "psychological" => blueColor,
                        "disease" => diseaseColor,
                        _ => redColor,
                    };
                }
                else if(woundIconImage)
                {
                    if (!patient.IsJob("civilian"))
                    {
                        woundIconImage.sprite = IconContainer.FindWoundIcon(injury.StateID);
                    }
                    else
                    {
                        woundIconImage.sprite = IconContainer.FindWoundIcon("civilianWound");
                    }
                    woundIconImage.color = Injuries[injury.StateID].type switch
                    {
                        "chemical" => greenColor,
                        "psychological" => blueColor,
                        "disease" => diseaseColor,
                        _ => redColor,
                    };
                }

                if(resourceIcon)
                {
                    // Chemical and disease injuries both get the Chemical_Medicine icon and a
                    // green tint, psychological gets Psychiatric_Medicine and blue, and any other
                    // type gets Surgical_Medicine and red. Here disease uses green, not
                    // diseaseColor as the wound tint does.
                    resourceIcon.material.mainTexture = Injuries[injury.StateID].type switch
                    {
                        "chemical" => IconContainer.FindIcon("Chemical_Medicine").texture,
                        "psychological" => IconContainer.FindIcon("Psychiatric_Medicine").texture,
                        "disease" => IconContainer.FindIcon("Chemical_Medicine").texture,
                        _ => IconContainer.FindIcon("Surgical_Medicine").texture,
                    };
                    resourceIcon.material.color = Injuries[injury.StateID].type switch
                    {
                        "chemical" => greenColor,
                        "psychological" => blueColor,
                        "disease" => greenColor,
                        _ => redColor,
                    };
                }
                else if (resourceIconImage)
                {
                    resourceIconImage.sprite = Injuries[injury.StateID].type switch
                    {
                        "chemical" => IconContainer.FindIcon("Chemical_Medicine"),
                        "psychological" => IconContainer.FindIcon("Psychiatric_Medicine"),
                        "disease" => IconContainer.FindIcon("Chemical_Medicine"),
                        _ => IconContainer.FindIcon("Surgical_Medicine"),
                    };
                    resourceIconImage.color = Injuries[injury.StateID].type switch
                    {
                        "chemical" => greenColor,
                        "psychological" => blueColor,
                        "disease" => greenColor,
                        _ => redColor,
                    };
                }

                // The doctor is looked up once and used for both the cost and the time estimate.
                ActorHuman doctor = MonoSingleton<AdmissionTableManager>.Instance.GetAssignedDoctor(patient);

                if (procedureCost)
                {
                    int medicineValue = AIBehaviourOperate.CalculateCostToHeal(patient, doctor);

                    // Picks the builder whose length fits the number: 7 has one digit and goes
                    // into the one-character builder, while 12 goes into the two-character one.
                    StringBuilder valueBuilder = MathUtility.CountDigits(medicineValue) == 1 ? _builderSingleDigit : _builderDoubleDigit;

                    TextUtility.FillIntToStringBuilder(valueBuilder, medicineValue, -1, -1, false);

                    procedureCost.SetText(valueBuilder);
                }

                int time = AIBehaviourOperate.CalculateTotalOperationTime(patient, doctor);

                // Templates are rebuilt on the first call, while _lastLanguage is still null, and
                // after any language switch; every other call reuses the cached builders and
                // marker indexes.
                if(string.IsNullOrEmpty(_lastLanguage) || _lastLanguage != GameData.CurrentLanguage)
                {
                    _lastLanguage = GameData.CurrentLanguage;

                    string lang1 = GameData.Lang["HUD_OperationEstimate1Number"];
                    _builderTime1Digit = new StringBuilder(lang1, lang1.Length);
                    // Index of the % placeholder where the hour count is written; IndexOf returns
                    // -1 if the localized text has none.
                    _oneDigitMarker = lang1.IndexOf("%");

                    string lang2 = GameData.Lang["HUD_OperationEstimate2Numbers"];
                    _builderTime2Digits = new StringBuilder(lang2, lang2.Length);
                    _twoDigitsMarker = lang2.IndexOf("%");
                }

                // The estimate is shown as whole hours, using time / 60, and a time of 60 or less
                // shows the less-than-an-hour text. Example: 150 gives 150 / 60 = 2 and uses the
                // one-digit template. A time of 600 or more, such as 645, gives 10 and uses the
                // two-digit template, whose digits are written from the marker to the position
                // after it.
                if(time > 60)
                {
                    StringBuilder builder = time >= 600 ? _builderTime2Digits : _builderTime1Digit;
                    int GuiMarkerPos = time >= 600 ? _twoDigitsMarker : _oneDigitMarker;

                    TextUtility.FillIntToStringBuilder(builder, time / 60, GuiMarkerPos, time >= 600 ? GuiMarkerPos + 1 : GuiMarkerPos, false);
                    procedureTime.SetText(builder);
                }
                else
                {
                    procedureTime.SetText(GameData.Lang["HUD_OperationEstimateLessThan1Hr"]);
                }

                // The state stamp's text and colour come from the injury's status;
                // ignoreResistance is passed through to that query.
                injury.GetStatusData(out string stateLangKey, out Color stateColor, ignoreResistance);

                stateWatermark.SetData(GameData.Lang[stateLangKey], stateColor);

                int energyCost = injury.EnergyCost;

                injury.GetOperationDifficultyData(out string langKey2, out string langKey, out Color color, includeDescription, false);

                // Pip marks are zero-based, so an energy cost of 3 becomes mark 2 and lights three
                // pips. Only the second string from GetOperationDifficultyData is used here, and
                // langKey2 is reused as an out variable in later calls.
                energyCostMarker.SetData(energyCost - 1, GameData.Lang[langKey]);

                injury.GetOperationChance(out int chance, out string langKey3, out langKey2, out color, includeDescription, null,0, ecxludeModifiers);

                // The chance is clamped to 0..5 and inverted into a pip index. Example: chance 2
                // gives 5 - 2 = 3 and lights pips 0 to 3, chance 5 or more gives 0 and lights only
                // the first pip, and chance 0 or below gives 5.
                int successValue = 5 - Mathf.Clamp(chance, 0, 5);

                successChanceMarker.SetData(successValue, GameData.Lang[langKey2]);

                // Complication and simplification markers are optional per layout. The boolean
                // before ecxludeModifiers selects the event chance queried: true for the
                // complication marker and false for the simplification marker.
                if (complicationChanceMarker.IsValid)
                {
                    injury.GetOperationEventChance(out int X, out langKey3, out langKey2, out color, includeDescription, true, ecxludeModifiers);

                    complicationChanceMarker.SetData(X, GameData.Lang[langKey2]);
                }

                if (simplificationChanceMarker.IsValid)
                {
                    injury.GetOperationEventChance(out int X, out langKey3, out langKey2, out color, includeDescription, false, ecxludeModifiers);

                    simplificationChanceMarker.SetData(X, GameData.Lang[langKey2]);
                }

                // When to_be_disabled is 0, the stamp follows ready_for_operation: 0 shows
                // waiting, 1 shows operate and any other value shows denied, each with its own
                // colour id. For any other to_be_disabled value, colour id 0 is used with a key
                // chosen by injury type: chemical shows oxygen, psychological shows unfit and any
                // other type shows amputate.
                if (decisionWatermark.IsValid)
                {
                    string decisionKey;
                    Color decisionColor;

                    if (patient.GetParam("to_be_disabled") == 0)
                    {
                        decisionKey = patient.GetParam("ready_for_operation") switch
                        {
                            0 => "stamp_Watermark_Waiting",
                            1 => "stamp_Watermark_Operate",
                            _ => "stamp_Watermark_Denied",
                        };

                        decisionColor = patient.GetParam("ready_for_operation") switch
                        {
                            0 => ActorStateInjury.GetColorById(2),
                            1 => ActorStateInjury.GetColorById(4),
                            _ => ActorStateInjury.GetColorById(0),
                        };
                    }
                    else
                    {
                        decisionColor = ActorStateInjury.GetColorById(0);


                        decisionKey = Injuries[injury.StateID].type switch
                        {
                            "chemical" => "stamp_Watermark_Oxygen",
                            "psychological" => "stamp_Watermark_Unfit",
                            _ => "stamp_Watermark_Amputate",
                        };
                    }

                    decisionWatermark.SetData(GameData.Lang[decisionKey], decisionColor);

                    // The stamp's layout is rebuilt at once only when its renderer casts to a
                    // RectTransform; otherwise the cast yields null and the rebuild is skipped.
                    RectTransform rect = decisionWatermark.Renderer != null ? decisionWatermark.Renderer as RectTransform : null;
                    if (rect != null)
                        LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
                }
              
                // The special operation banner is shown only while to_be_disabled is above 0, but
                // its text is set either way, so it is ready when the flag is turned on.
                if(specialOperationWatermark)
                {
                    specialOperationWatermark.SetActive(patient.GetParam("to_be_disabled") > 0);

                    string specialOpLangKey = Injuries[injury.StateID].type switch
                    {
                        "chemical" => "Operation_Watermark_Oxygen",
                        "psychological" => "Operation_Watermark_Unfit",
                        _ => "Operation_Watermark_Amputate"
                    };

                    specialOperationText.SetText(GameData.Lang[specialOpLangKey]);
                }


                if (additionalInfoText)
                {
                    additionalInfoText.SetText(patient.AdditionalInfo);
                }
                if(additionalInfoTextShort)
                {
                    additionalInfoTextShort.SetText(patient.AdditionalInfoShort);
                }
                if (vipMarker)
                {
                    vipMarker.SetActive(patient.GetParam("vip") > 0);
                }

                var player = PlayersManager.GetPlayerAgent(0);

                // The parameter is truncated to int and raised to at least 1, so the first marker
                // is always shown when any markers exist. Example: a value of 3.7 becomes 3 and
                // shows markers 0, 1 and 2, hiding the rest.
                int combatPower = (int)patient.GetParam("CombatPower");

                if (combatPower < 1)
                    combatPower = 1;
                for (int i = 0; i < combatPowerMarkers.Length; i++)
                {
                    combatPowerMarkers[i].SetActive(combatPower > i);
                }

                // Every refresh clears the will-be-dead icon; to show it, call
                // ToggleWillBeDeadMarker again after the refresh.
                ToggleWillBeDeadIcon(false);

                // Positions are reset first, so each random placement starts from the captured
                // base instead of from the previous placement.
                if (setRandomPositions)
                {
                    ResetPositions();

                    if (image != null)
                    {                       

                        MonoSingleton<AdmissionTableManager>.Instance.SetRandomPosition(ImagePos, patient,41, 0.25f, 5);
                    }
                    // Only the 3D wound icon is scattered; a UI wound image keeps its original
                    // position.
                    if (woundIcon != null)
                    {
                        MonoSingleton<AdmissionTableManager>.Instance.SetRandomPosition(WoundIconPos, patient, 61, 0.45f, 20);
                    }
                    if (stateWatermark.IsValid)
                    {
                        MonoSingleton<AdmissionTableManager>.Instance.SetRandomPosition(stateWatermark.Renderer, patient, 53, 0.25f, 7);
                    }
                }

                // The debug overlay is hidden on every refresh, and SetDebugText shows it again.
                if(debugText)
                {
                    debugText.transform.parent.gameObject.SetActive(false);
                }

            }

            public void ToggleWillBeDeadIcon(bool state)
            {
                if(willBeDeadIcon)
                {
                    willBeDeadIcon.SetActive(state);
                }
            }

            public void SetDebugText(string text)
            {
                if(debugText)
                {
                    debugText.transform.parent.gameObject.SetActive(true);
                    debugText.text = text;
                }
            }

            /// <summary>
            /// Re-runs SetData on the stored patient with default flags, so random placement and
            /// ignoreResistance are not applied. Nothing happens before the first SetData or after
            /// Dispose.
            /// </summary>
            public void RefreshData(bool includeDescription = false)
            {
                if (_patient)
                {
                    SetData(_patient, false, includeDescription, false);
                }
            }

        }

        #endregion
        #region Constants

        /// <summary>
        /// Medical-history entry keys that the box-change and special-operation handlers write and
        /// remove; SCHEDULED is the status value stored with scheduled decision entries.
        /// </summary>
        public const string SIGNED_DENIED                   = "actor_medical_history_decision_denied";
        public const string SIGNED_DOCTOR_CHANGE            = "actor_medical_history_doctorchange";
        public const string DECISION_OPERATION              = "actor_medical_history_decision_operation";
        public const string DECISION_AMPUTATION             = "actor_medical_history_decision_amputation";
        public const string DECISION_OXYGEN                 = "actor_medical_history_decision_oxygen";
        public const string DECISION_UNFIT                  = "actor_medical_history_decision_unfit";
        private const string SCHEDULED                      = "actor_medical_history_scheduled";

        #endregion
        #region Private Properties

        /// <summary>
        /// Asked of the table manager on every read, so it follows any reassignment.
        /// </summary>
        private ActorHuman OperationDoctor => MonoSingleton<AdmissionTableManager>.Instance.GetAssignedDoctor(Patient);

        #endregion
        #region Public Properties

        /// <summary>
        /// These properties are not cached: each read queries the patient or the manager again.
        /// Injury, InjuryType and EnergyCost assume the patient still has a healable injury.
        /// </summary>
        public bool IsBeingOperated => Patient.HasBehaviourOfType(BehaviourType.Operate, true);
        public ActorStateInjury Injury => Patient.GetFirstHealableState();
        public string InjuryType => Injuries[Injury.StateID].type;
        public int MedicineCost => AIBehaviourOperate.CalculateCostToHeal(Patient, OperationDoctor);
        public int EnergyCost => Injury.EnergyCost;
        public int LineupPriority => (int)Patient.GetParam("operation_priority");
        /// <summary>
        /// The unassigned layout is used whenever it is active, otherwise the assigned one, so the
        /// SetState methods decide what GetCardWidth and the collider follow.
        /// </summary>
        private CardDetails CurrentDetails => unassignedDetails.Active ? unassignedDetails : assignedDetails;

        #endregion

        [SerializeField] private CardDetails unassignedDetails = null;
        [SerializeField] private CardDetails assignedDetails = null;

        public bool InDoctorBox => CurrentBox is DoctorRow;
        
        #region Methods
     
        /// <summary>
        /// Original positions are saved before any patient is assigned, so later random placements
        /// always reset to the same base.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            unassignedDetails.SaveOriginalPos();
            assignedDetails.SaveOriginalPos();
        }

        /// <summary>
        /// Both layouts are filled at once, with random placement, so switching between them later
        /// needs no refresh; the selection outline is then turned off.
        /// </summary>
        public override void AssignPatient(ActorHuman patient)
        {
            base.AssignPatient(patient);

            unassignedDetails.SetData(patient, true);
            assignedDetails.SetData(patient, true);

            CardDrag.Selection.ToggleOutline(false);
        }

        /// <summary>
        /// Swapping layouts changes the card's footprint, so the drag collider's X size is set to
        /// the newly active background width while Y and Z are kept.
        /// </summary>
        public void SetStateUnassigned()
        {
            unassignedDetails.Active = true;
            assignedDetails.Active = false;
            
            Vector3 size = CardDrag.BoxCollider.size;
            size.x = CurrentDetails.GetWidth();
            CardDrag.BoxCollider.size = size;
        }

        /// <summary>
        /// Also hides the operation-in-progress watermark; Update turns it back on while the
        /// patient is being operated.
        /// </summary>
        public void SetStateAssigned()
        {
            unassignedDetails.Active = false;
            assignedDetails.Active = true;

            Vector3 size = CardDrag.BoxCollider.size;
            size.x = CurrentDetails.GetWidth();
            CardDrag.BoxCollider.size = size;

            assignedDetails.UpdateOperationInfo(false);
        }

        /// <summary>
        /// The debug text is written only when it is non-empty, so passing null keeps whatever text
        /// is already there.
        /// </summary>
        public void ToggleWillBeDeadMarker(bool state, string debugText = null)
        {
            assignedDetails.ToggleWillBeDeadIcon(state);

            if(!string.IsNullOrEmpty(debugText))
            {
                assignedDetails.SetDebugText(debugText);
            }
        }

        /// <summary>
        /// Nothing is updated until a patient is assigned. The operation watermark is only switched
        /// on here, and SetStateAssigned hides it again. The info panel slides open while the card
        /// is focused and closes otherwise, one step per frame.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            if (Patient == null)
            {
                return;
            }

            if (assignedDetails.Active && IsBeingOperated)
            {
                assignedDetails.UpdateOperationInfo(IsBeingOperated);
            }

            if(unassignedDetails.Active)
            {
                unassignedDetails.UpdateAdditionalInfo(IsFocused);
            }
        }

        /// <summary>
        /// The card is marked for disposal once its patient is healthy or has the cadaver state.
        /// </summary>
        protected override bool ShouldBeDisposed => Patient.IsHealthy() || Patient.HasState("cadaver");

        #endregion
        #region Real-time updating methods

        /// <summary>
        /// Priority is stored as a patient parameter modifier and read back through LineupPriority;
        /// RemoveLineupPriority writes 0 to clear it.
        /// </summary>
        public void SetLineupPriority(int priority)
        {
            if (Patient == null)
            {
                return;
            }

            Patient.SetParamModifier("operation_priority", priority);
        }

        public void RemoveLineupPriority()
        {
            Patient.SetParamModifier("operation_priority", 0);
        }

        /// <summary>
        /// Civilians cannot take a special operation. The flag is truncated to int, so a stored 1.1
        /// or 2.1 counts as on. After the toggle, a card in a doctor row makes that row recompute
        /// its energy marker positions and death markers.
        /// </summary>
        public void ToggleSpecialOperation()
        {
            if(Patient.IsJob("civilian"))
            {
                return;
            }
            if ((int)Patient.GetParam("to_be_disabled") > 0)
            {
                SetSpecialOperationOFF();
            }
            else
            {
                SetSpecialOperationON();                
            }

            if(CurrentBox as DoctorRow)
            {
                (CurrentBox as DoctorRow).RefreshEnergyMarkerPositions();
                (CurrentBox as DoctorRow).UpdateCardsDeathMarker();
            }
        }

        public void SetSpecialOperationON()
        {
            if (Patient.IsJob("civilian"))
            {
                return;
            }

            // Each guard returns silently. The manager must allow a special operation, the patient
            // needs a healable injury, and bit 2 of the OperationDecisionBlock tutorial value must
            // be clear. Example: a tutorial value of 3 gives 3 & 2 = 2 and blocks the change; a
            // value of 1 gives 0 and lets it through.
            if (!MonoSingleton<AdmissionTableManager>.Instance.SpecialOperationAvailable(Patient))
            {
                return;
            }

            ActorStateInjury injury = Patient.GetFirstHealableState();

            if (injury == null)
            {
                return;
            }

            if ((TutorialManager.GetTutorialValue("OperationDecisionBlock") & 2)>0)
            {
                return;
            }

            // Chemical injuries store 2 and every other type stores 1; 0.1 is added to the stored
            // value, and the integer casts elsewhere read it back as 2 or 1.
            int toBeDisabled = 1;

            switch (injury.Type)
            {
                case "chemical":
                    toBeDisabled = 2;
                    break;
            }

            // The resource display is recomputed for the current ward before the flag changes and
            // again after the assigned layout is refreshed.
            TryRemoveCardsReservedCost();

            Patient.SetParamModifier("to_be_disabled", toBeDisabled + 0.1f);

            RefreshAssignedData();
    
            TryAddCardsReservedCost();

            // Only turning the special operation on raises the initial fate event; turning it off
            // does not.
            Events.Gameplay.Wounded.OnFateDecidedInitial.Invoke(AdmissionTableManager.DecisionType.Special, Patient);

        }

        public void SetSpecialOperationOFF()
        {
            if (Patient.IsJob("civilian"))
            {
                return;
            }
            // Uses the same civilian and availability guards as turning it on, without the injury
            // and tutorial checks. It then clears the flag, removes the special decision's history
            // entry and refreshes the layout between two resource recalculations.
            if (!MonoSingleton<AdmissionTableManager>.Instance.SpecialOperationAvailable(Patient))
            {
                return;
            }

            TryRemoveCardsReservedCost();

            Patient.SetParamModifier("to_be_disabled", 0);

            RemoveDecisionOfSpecialOperation();

            RefreshAssignedData();

            TryAddCardsReservedCost();
        }

        /// <summary>
        /// Only the assigned layout is refreshed, and positions are not re-randomized.
        /// </summary>
        public void RefreshAssignedData()
        {
            assignedDetails.SetData(Patient);
        }
        public void RefreshCardData()
        {
            assignedDetails.RefreshData();
            unassignedDetails.RefreshData();
        }

        /// <summary>
        /// This method and TryAddCardsReservedCost make the same call, which recomputes the
        /// resource display for the current ward as a whole.
        /// </summary>
        public void TryRemoveCardsReservedCost()
        {
            MonoSingleton<AdmissionTableManager>.Instance.ResourceDisplay.OnWardChange(MonoSingleton<AdmissionTableManager>.Instance.CurrentWard);
        }

        public void TryAddCardsReservedCost()
        {
            MonoSingleton<AdmissionTableManager>.Instance.ResourceDisplay.OnWardChange(MonoSingleton<AdmissionTableManager>.Instance.CurrentWard);
        }

        /// <summary>
        /// Records the box in the patient's assigned_box parameter: -1 for denied, 0 for pending
        /// and 1 for a doctor box. The box must be an AdmissionPatientCardBox, because any other
        /// type makes the cast null and reading Type then throws. A doctor box also refreshes the
        /// assigned layout and the row's death markers before base.OnAssignBox runs.
        /// </summary>
        protected override void OnAssignBox(PatientCardBox box, bool refreshCounters = true)
        {
            switch ((box as AdmissionPatientCardBox).Type)
            {
                case AdmissionPatientCardBox.CardBoxType.Denied:
                    Patient.SetParamModifier("assigned_box", -1);
                    break;
                case AdmissionPatientCardBox.CardBoxType.Pending:
                    Patient.SetParamModifier("assigned_box", 0);

                    break;
                case AdmissionPatientCardBox.CardBoxType.DoctorBox:
                    Patient.SetParamModifier("assigned_box", 1);
                    RefreshAssignedData();
                    (box as DoctorRow).UpdateCardsDeathMarker();

                    break;
            }


            base.OnAssignBox(box);

            TryAddCardsReservedCost();

            // When refreshCounters is false, the manager's counters are left for the caller to
            // refresh.
            if (refreshCounters)
            {
                MonoSingleton<AdmissionTableManager>.Instance.RefreshCounters();
            }
        }

        /// <summary>
        /// Removes one decision history entry chosen by injury type; does nothing when the patient
        /// has no healable injury.
        /// </summary>
        private void RemoveDecisionOfSpecialOperation()
        {
            ActorStateInjury injury = Patient.GetFirstHealableState();
            if (injury == null)
            {
                return;
            }

            switch (Injuries[injury.StateID].type)
            {
                case "psychological":
                    Patient.TryRemoveHistoryEntry(DECISION_AMPUTATION);
                    break;
                case "chemical":
                    Patient.TryRemoveHistoryEntry(DECISION_OXYGEN);
                    break;
                default:
                    Patient.TryRemoveHistoryEntry(DECISION_UNFIT);
                    break;
            }
        }

        /// <summary>
        /// Runs after the base handling, with CurrentBox already set to the new box. Moving into a
        /// doctor row gives operate feedback from that row's doctor and raises the initial fate
        /// event: Special when to_be_disabled is set, otherwise Operate. It also clears earlier
        /// decision entries and adds a scheduled one.
        /// </summary>
        protected override void OnChangeAssignedBox(PatientCardBox box, PatientCardBox previousBox)
        {
            base.OnChangeAssignedBox(box, previousBox);

            AdmissionPatientCardBox currentBox = CurrentBox as AdmissionPatientCardBox;
            AdmissionPatientCardBox admBox = previousBox as AdmissionPatientCardBox;

            if (currentBox as DoctorRow)
            {
                // The row doctor's full name labels the ordinary operation entry and the
                // doctor-change entry, while special decisions use OperationDoctor.ToStringShort.
                string doctorName = (currentBox as DoctorRow).Doctor.FirstName + " " + (currentBox as DoctorRow).Doctor.LastName;

                Events.Gameplay.Wounded.OnFeedback.Invoke(Patient, (CurrentBox as DoctorRow).Doctor, "decision_operation", false);

                bool special = (int)Patient.GetParam("to_be_disabled") > 0;
                Events.Gameplay.Wounded.OnFateDecidedInitial.Invoke(special ? AdmissionTableManager.DecisionType.Special : AdmissionTableManager.DecisionType.Operate, Patient);

                Patient.TryRemoveHistoryEntry(DECISION_OPERATION);
                Patient.TryRemoveHistoryEntry(DECISION_AMPUTATION);
                Patient.TryRemoveHistoryEntry(DECISION_OXYGEN);

                if (!special)
                {
                    Patient.AddHistoryEntry(DECISION_OPERATION, SCHEDULED, true, doctorName);
                }
                else
                {
                               
                    string doctor = OperationDoctor.ToStringShort();

                    // Chemical injuries are scheduled as oxygen treatment; every other type is
                    // scheduled as amputation.
                    switch (Injuries[Patient.GetFirstHealableState().StateID].type)
                    {
                        case "chemical":
                            Patient.AddHistoryEntry(DECISION_OXYGEN, SCHEDULED, true, doctor);
                            break;
                        default:
                            Patient.AddHistoryEntry(DECISION_AMPUTATION, SCHEDULED, true, doctor);
                            break;

                    }
                }

                // Moving from one doctor row to another adds a change entry naming the new doctor
                // and removes the one naming the previous doctor.
                if (admBox as DoctorRow)
                {
                    string previousDoctor = (admBox as DoctorRow).Doctor.FirstName + " " + (admBox as DoctorRow).Doctor.LastName;

                    Patient.AddHistoryEntry(SIGNED_DOCTOR_CHANGE, "", true, doctorName);
                    Patient.TryRemoveHistoryEntry(SIGNED_DOCTOR_CHANGE, previousDoctor);
                }

                // A card taken out of the denied box loses its denied entry; admBox is read here,
                // so a previous box must exist.
                if (admBox.Type == AdmissionPatientCardBox.CardBoxType.Denied)
                {
                    Patient.TryRemoveHistoryEntry(SIGNED_DENIED);
                }
            }

            // Moving into the denied box gives decline feedback with no doctor, raises the Denied
            // fate event and records the denial. Coming from a doctor row also drops the operation
            // decision entry.
            if (currentBox.Type == AdmissionPatientCardBox.CardBoxType.Denied)
            {
                Events.Gameplay.Wounded.OnFeedback.Invoke(Patient, null, "decision_decline", false);
                Events.Gameplay.Wounded.OnFateDecidedInitial.Invoke(AdmissionTableManager.DecisionType.Denied, Patient);

                Patient.AddHistoryEntry(SIGNED_DENIED, "", true);

                if (admBox as DoctorRow)
                {
                    Patient.TryRemoveHistoryEntry(DECISION_OPERATION);
                }
            }

            // Moving back to pending cancels the decision the previous box held. From a doctor
            // box, that doctor gives cancel feedback and the operation entry is removed; from the
            // denied box, the denial entry is removed.
            if (currentBox.Type == AdmissionPatientCardBox.CardBoxType.Pending)
            {
                if (admBox.Type == AdmissionPatientCardBox.CardBoxType.DoctorBox)
                {
                    Events.Gameplay.Wounded.OnFeedback.Invoke(Patient, (admBox as DoctorRow).Doctor, "decision_cancel_operation", false);
                    Patient.TryRemoveHistoryEntry(DECISION_OPERATION);
                }

                if (admBox.Type == AdmissionPatientCardBox.CardBoxType.Denied)
                {
                    Events.Gameplay.Wounded.OnFeedback.Invoke(Patient, null, "decision_cancel_decline", false);
                    Patient.TryRemoveHistoryEntry(SIGNED_DENIED);
                }
            }
        }

        /// <summary>
        /// Focusing queues the patient in the manager's inspect panel and asks the manager to
        /// refresh the lineup.
        /// </summary>
        public override void Focus()
        {
            base.Focus();

            MonoSingleton<AdmissionTableManager>.Instance.PatientInspect.QueuePatient(Patient);

            MonoSingleton<AdmissionTableManager>.Instance.TryRefreshLineup();
        }

        public override void Defocus()
        {
            base.Defocus();

            // Unlike Focus, the refresh is skipped when the manager instance reference tests
            // false.
            if(MonoSingleton<AdmissionTableManager>.Instance)
            {
                MonoSingleton<AdmissionTableManager>.Instance.TryRefreshLineup();
            }
        }

        /// <summary>
        /// Ordering rule for non-doctor boxes; inside a doctor row it always returns false. If the
        /// base rule does not put this card first, cards sort by raw status ascending, then by
        /// medicine cost descending, then by short-name hash ascending. Example: statuses 1 and 2
        /// put this card first, and equal status with costs 5 and 3 also puts it first. Equal costs
        /// fall back to the name hashes, and equal hashes return false.
        /// </summary>
        public override bool ShouldBeBefore(PatientCard other, PatientCardBox box)
        {
            var otherAdm = other as AdmissionPatientCard;

            if (box is DoctorRow)
            {
                return false;
            }

            if (base.ShouldBeBefore(other, box))
            {
                return true;
            }

            // sort by state

            ActorStateInjury otherInjury = other.Patient.GetFirstHealableState();

            // Both cards need a healable injury, and the other card must be an
            // AdmissionPatientCard, because its MedicineCost is read through otherAdm.
            int state = Injury.GetStatusDataRaw();
            int state2 = otherInjury.GetStatusDataRaw();

            if (state > state2)
            {
                return false;
            }

            if (state == state2)
            {
                // sort by cost
                if (MedicineCost < otherAdm.MedicineCost)
                {
                    return false;
                }

                if (MedicineCost == otherAdm.MedicineCost)
                {
                    if(Patient.ToStringShort().GetHashCode() >= other.Patient.ToStringShort().GetHashCode())
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the width of whichever layout is current.
        /// </summary>
        public override float GetCardWidth()
        {
            return CurrentDetails.GetWidth();
        }

        /// <summary>
        /// Clears the patient reference in both layouts after the base disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            unassignedDetails.Dispose();
            assignedDetails.Dispose();
        }

        /// <summary>
        /// Box label colours are refreshed in focused mode here and in normal mode when the outline
        /// resets.
        /// </summary>
        public override void ChangeOutlineToFocused()
        {
            base.ChangeOutlineToFocused();
            MonoSingleton<AdmissionTableManager>.Instance.RefreshBoxLabelColors(true);
        }

        public override void ResetOutline()
        {
            base.ResetOutline();
            MonoSingleton<AdmissionTableManager>.Instance.RefreshBoxLabelColors(false);
        }
        #endregion

    }
}
