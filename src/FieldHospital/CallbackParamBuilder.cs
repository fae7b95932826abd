/*
 * Builds notification payloads (Base.CallbackParam) for the field hospital's messages through one
 * shared builder whose settings live in static fields. A caller gets the builder from Prepare,
 * which clears the previous message's settings. It then calls one preset (a PromptCenter overload,
 * SimpleNotification or SimpleNotificationExpiration) to fill in text, icon, timer and the
 * notification types the new message hides, and finally calls Create to copy those settings into a
 * new CallbackParam. The typed PromptCenter also keeps per-type death counters and last-shown
 * times, so deaths reported close together are merged into a "multiple" message with a running
 * count. The callback attached by Create resets the counter for its own type.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;
using static Base.CallbackParam;

namespace FieldHospital
{
    /// <summary>
    /// Builder pattern for the data the star provides to the callback that is automatically called as a result of user interaction
    /// </summary>
    public class CallbackParamBuilder
    {
        #region localisation constants

        /// <summary>
        /// Localisation keys, turned into LocalisedString through ParseText's parameter type. The
        /// "Multiple" keys are formatted with exactly two arguments: the running death count and
        /// the morale-loss text built by the death cases in PromptCenter.
        /// </summary>
        private const string CommunicatePatientDiedInAdmissionMultiple = "Communicate_PatientDiedInAdmissionMultiple";
        private const string CommunicatePatientDiedInAdmissionAwaitingOperationMultiple = "Communicate_PatientDiedInAdmissionAwaitingOperationMultiple";
        private const string CommunicatePatientDiedInAdmissionDeniedMultiple = "Communicate_PatientDiedInAdmissionDeniedMultiple";
        private const string CommunicatePatientDiedInOperationMultiple = "Communicate_PatientDiedInOperationMultiple";
        private const string CommunicateNoNurseAdmission = "Communicate_NoNurseAdmission";
        private const string CommunicateNursesExhaustedAdmission = "Communicate_NursesExhaustedAdmission";
        private const string CommunicateNewPatient = "Communicate_NewPatientAdmission";
        private const string CommunicatePatientsAwaitingDecision = "Communicate_PatientsAwaitingDecision";
        private const string CommunicateAdmissionOverflow = "Communicate_AdmissionOverflow";
        private const string CommunicateNoMedicsCcs = "Communicate_NoMedicsCCS";
        private const string CommunicateNotEnoughMedicsCcs = "Communicate_NotEnoughMedicsCCS";
        private const string CommunicateMedicsExhaustedCcs = "Communicate_MedicsExhaustedCCS";
        private const string CommunicateNoMedicsCemetery = "Communicate_NoMedicsCemetery";
        private const string CommunicateNotEnoughMedicsCemetery = "Communicate_NotEnoughMedicsCemetery";
        private const string CommunicateMedicsExhaustedCemetery = "Communicate_MedicsExhaustedCemetery";
        private const string CommunicateDoctorWaiting = "Communicate_DoctorWaiting";
        private const string CommunicateDoctorsWaiting = "Communicate_DoctorsWaiting";
        private const string CommunicateAttackStarts = "Communicate_AttackStarts";
        private const string CommunicateAttackEnds = "Communicate_AttackEnds";
        private const string CommunicateAttackIn12Hours = "Communicate_AttackIn12Hours";
        private const string CommunicateFoodGiven = "Communicate_FoodGiven";
        private const string CommunicateNotEnoughFoodGiven = "Communicate_NotEnoughFoodGiven";
        /// <summary>
        /// Used by the RationsChanged case; the key text and the constant name differ, so search by
        /// the key string when editing the localisation table.
        /// </summary>
        private const string CommunicateRationsChanged = "Communicate_NoAlcohol";
        private const string CommunicateResourceNoMoreRawMaterials = "Communicate_ResourceNoMoreRawMaterials";
        private const string CommunicatePatientDiedInOperation = "Communicate_PatientDiedInOperation";
        private const string CommunicateDoctorOverwork = "Communicate_DoctorOverwork";
        private const string CommunicateNoNurseRehab= "Communicate_NoNurseRehab";
        private const string CommunicateNursesExhaustedRehab= "Communicate_NursesExhaustedRehab";
        private const string CommunicateRehabOverflow= "Communicate_RehabOverflow";
        private const string CommunicateRehabPatientsWaitingDecision= "Communicate_RehabPatientsWaitingForDecision";
        private const string CommunicateResourceCapReached= "Communicate_ResourceCapReached";
        private const string CommunicateResourceEqualTo0= "Communicate_ResourceEqualTo0";
        private const string CommunicateResourceLow= "Communicate_ResourceLow";
        private const string CommunicateStarvationDeath= "Communicate_StarvationDeath";
        private const string CommunicateStarvationDeathMultiple= "Communicate_StarvationDeathMultiple";
        private const string CommunicateConstructionFinished= "Communicate_ConstructionFinished";
        private const string CommunicateTruckDepotSentBack= "Communicate_TruckDepotSentBack";
        private const string CommunicateTruckDepotArrived= "Communicate_TruckDepotArrived";
        private const string CommunicateTruckDepotReturned= "Communicate_TruckDepotReturned";
        private const string CommunicateEmergencyUsed= "Communicate_EmergencyMeasureUsed";
        private const string CommunicateRehabFull= "Communicate_RehabFinishedNormal";
        private const string CommunicateRehabDisability= "Communicate_RehabFinishedDisability";
        private const string CommunicatePatientDiedInAdmission= "Communicate_PatientDiedInAdmission";
        private const string CommunicatePatientDiedInAdmissionAwaitingOperation = "Communicate_PatientDiedInAdmissionAwaitingOperation";
        private const string CommunicatePatientDiedInAdmissionDenied = "Communicate_PatientDiedInAdmissionDenied";
        private const string CommunicateCarriedDied = "CommunicateCarriedDied";
        private const string CommunicateSoldierDeserted = "Communicate_SoldierDeserted";
        private const string CommunicateSoldierSuicide= "Communicate_SoldierSuicide";
        private const string CommunicateSoldierBreakdown = "Communicate_SoldierBreakdown";
        private const string CommunicateMoraleLossLow = "Communicate_MoraleLossLow";
        private const string CommunicateMoraleLossMedium = "Communicate_MoraleLossMedium";
        private const string CommunicateMoraleLossHigh = "Communicate_MoraleLossHigh";
        private const string CommunicateMoraleGainLow = "Communicate_MoraleGainLow";
        private const string CommunicateMoraleGainMedium = "Communicate_MoraleGainMedium";
        private const string CommunicateMoraleGainHigh = "Communicate_MoraleGainHigh";
        private const string CommunicateDoctorWaitingNoMedicine = "Communicate_DoctorWaitingNoMedicine";
        private const string CommunicateDoctorsWaitingNoMedicine = "Communicate_DoctorsWaitingNoMedicine";

        //use static to avoid creating a new class each time
        private static readonly CallbackParamBuilder Instance = new();
        #endregion localisation constants

        #region settings
        /// <summary>
        /// Private so that the static Instance is the only builder; callers reach it through
        /// Prepare.
        /// </summary>
        private CallbackParamBuilder()
        {
            /*
             * Do not use this anywhere
             */
        }

        /// <summary>
        /// Sets every death counter to zero, so the next death of each kind is reported with the
        /// single-death text. The last-shown times in lastCommunicateTimes are left untouched.
        /// Prepare does not call this, which is why counts carry over from one message to the next.
        /// </summary>
        public static void ResetCounters()
        {
            _countDiedAdmission = 0;
            _countDiedCarried = 0;
            _countDiedWaiting = 0;
            _countDiedDenied = 0;
            _countDiedOperation = 0;
            _countDiedStarved = 0;
        }

        /// <summary>
        /// Returns the single shared instance after clearing what the previous build left behind.
        /// Without it, text, icon name, hidden types and flags from the last message carry over,
        /// because every preset sets only some of the static fields.
        /// </summary>
        public static CallbackParamBuilder Prepare
        {
            get
            {
                Instance.ResetDefaults();
                return Instance;
            }
        }

        /// <summary>
        /// Restores per-message defaults: Generic type, no text or icon, zero timer, auto end on,
        /// DestroyIcon end effect, no stay-on-top, empty icon name and no hidden types. Death
        /// counters and last-shown times are not touched here.
        /// </summary>
        private void ResetDefaults()
        {
            _communicate = null;
            _communicateType = CommunicateType.Generic;
            _timer = 0;
            _icon = null;
            _autoEnd = true;
            _endEffect = TimerEndEffect.DestroyIcon;
            _format = NotificationFormat.None;
            _stayOnTop = false;
            iconName = "";
            HidesCommunicates.Clear();
        }
        #endregion

        #region icons
        
        /// <summary>
        /// Looked up through IconContainer.FindIcon at the end of the typed PromptCenter.
        /// ResetDefaults clears it to empty so that the fallback to the last format argument can
        /// apply when a case sets no icon.
        /// </summary>
        private string iconName;

        #endregion icons
        #region notification presets
        /// <summary>
        /// Show a message in the center of the screen
        /// </summary>
        /// <param name="communicateText">Message</param>
        /// <param name="notificationFormat">Format strings and/or icon file name</param>
        /// <returns></returns>
        public CallbackParamBuilder PromptCenter(string communicateText, params string[] notificationFormat)
        {
            // Shown for 3 seconds and then faded, the same as the typed overload.
            _timer = 3;
            _communicate = ParseText(communicateText, notificationFormat);
            // Puts Generic in the hide list passed to CallbackParam, so this free-text prompt is
            // tagged to hide other Generic messages.
            HidesCommunicates.Add(CommunicateType.Generic);
            _endEffect = TimerEndEffect.FadingCenterReadable;

            // The last format argument does two jobs: it is an argument to string.Format and it is
            // the icon name to look up. If no icon has that name, _icon keeps whatever it already
            // held (null after Prepare).
            if (notificationFormat.Length > 0)
            {
                // The ^1 index takes the last element. With ("Found {0}", "crate", "IconCrate"),
                // {0} becomes "crate" and "IconCrate" is looked up as the icon.
                var find = IconContainer.FindIcon(notificationFormat[^1]);
                if (find)
                    _icon = find;
            }

            _format = NotificationFormat.None;
            return this;
        }

        /// <summary>
        /// Limit on the template length plus the first argument's length. Above it, the death,
        /// rehab and doctor-waiting cases put the second argument in place of the first. Example: a
        /// 120-character template with a 40-character name gives 160 &gt; 150, so argument [1] is
        /// used.
        /// </summary>
        private const int LongNameCharacterLimit = 150;
        /// <summary>
        /// Show a notification with special interactions
        /// </summary>
        /// <param name="type">Type of notification</param>
        /// <param name="notificationFormat">Format strings</param>
        /// <returns></returns>
        public CallbackParamBuilder PromptCenter(CommunicateType type = CommunicateType.Generic, params string[] notificationFormat)
        {
            // Every typed prompt gets a 3-second timer; the end effect is set after the switch.
            _timer = 3;
            _communicateType = type;

            
            // The current DayTimeController.FullDate is compared with the last time this same type
            // was prompted, to decide whether its death counter should start over.
            int date = DayTimeController.FullDate;
            // The stored time is updated on every prompt of this type. The window therefore runs
            // from the latest prompt of the type, not from the first one in a series.
            if (lastCommunicateTimes.TryGetValue(_communicateType, out int lastTime))
            {
                lastCommunicateTimes[_communicateType] = date;
                // The window is 120 FullDate units. Example: last 300, now 450 gives |150| > 120,
                // so the counter resets. Now 400 gives 100, so counting continues. A gap of
                // exactly 120 does not reset.
                if (Mathf.Abs(date - lastTime) > MultipleNotificationTime)
                {
                    // Runs before the switch increments the counter. The first death after a long
                    // gap therefore ends up with count 1 and gets the single-death text.
                    RemoveNotification();
                }
            }
            else
            {
                // First prompt of this type: only its time is recorded and no counter is reset.
                lastCommunicateTimes.Add(_communicateType, date);
            }

            // Each case chooses the localisation key, the types to hide and the icon name. A type
            // with no case here, such as Generic, leaves the text as Prepare set it.
            switch (_communicateType)
            {
                // Hides only earlier no-nurse admission messages; the exhausted case below hides
                // nothing.
                case CommunicateType.AdmissionNoNurses:
                    _communicate = ParseText(CommunicateNoNurseAdmission, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.AdmissionNoNurses);
                    iconName = "Bulding_Icon1";
                    break;

                case CommunicateType.AdmissionNursesExhausted:
                    _communicate = ParseText(CommunicateNursesExhaustedAdmission, notificationFormat);
                    iconName = "Bulding_Icon1";
                    break;

                case CommunicateType.AdmissionPatient:
                    _communicate = ParseText(CommunicateNewPatient, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.AdmissionPatient);
                    iconName = "BuildingIconAdmissionTent";
                    break;

                // The multi-patient message hides both the single- and multi-patient admission
                // types.
                case CommunicateType.AdmissionPatients:
                    _communicate = ParseText(CommunicatePatientsAwaitingDecision, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.AdmissionPatient);
                    HidesCommunicates.Add(CommunicateType.AdmissionPatients);
                    iconName = "BuildingIconAdmissionTent";
                    break;

                // Overflow also hides both patient types and sets stay-on-top, which no other
                // admission case sets.
                case CommunicateType.AdmissionOverflow:
                    _communicate = ParseText(CommunicateAdmissionOverflow, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.AdmissionPatient);
                    HidesCommunicates.Add(CommunicateType.AdmissionPatients);
                    _stayOnTop = true;
                    iconName = "BuildingIconAdmissionTent";
                    break;

                // Expects at least three arguments: [0] the first template argument, [1] its
                // replacement when too long, [2] a morale impact as number text. [1] is
                // overwritten with the morale text before formatting. Fewer elements throw
                // IndexOutOfRangeException, and a non-numeric [2] throws FormatException from
                // float.Parse.
                case CommunicateType.PatientDiedAdmission:
                    var patientDiedInAdmissionFile = new LocalisedString(CommunicatePatientDiedInAdmission);
                    // Uses the localised template's length, not the key's length, so the limit
                    // depends on the current language.
                    if (patientDiedInAdmissionFile.Value.Length + notificationFormat[0].Length > LongNameCharacterLimit)
                        notificationFormat[0] = notificationFormat[1];
                    var patientDiedInAdmissionImpact = float.Parse(notificationFormat[2]);
                    // Impact thresholds are strict: -150 gives high, -50 gives medium, and -10, -5
                    // or any positive value give low. The same mapping is repeated in the waiting,
                    // denied and operation cases.
                    notificationFormat[1] = (string)(patientDiedInAdmissionImpact < -100 ? new LocalisedString(CommunicateMoraleLossHigh)
                        : patientDiedInAdmissionImpact < -10 ? new LocalisedString(CommunicateMoraleLossMedium)
                        : new LocalisedString(CommunicateMoraleLossLow));
                    // Formats with the updated array. {1} in the template now receives the morale
                    // text, while {2} would still receive the raw impact number.
                    _communicate = ParseText(patientDiedInAdmissionFile, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.PatientDiedAdmission);
                    // Incremented after the single text is built. From the second death inside the
                    // window onward, that text is replaced below.
                    _countDiedAdmission++;
                    if (_countDiedAdmission > 1)
                    {
                        // The multiple text receives only the count and the latest death's morale
                        // text, so the patient's name is not shown. Example: the third death in
                        // the window formats with "3" and that death's morale label.
                        _communicate = ParseText(CommunicatePatientDiedInAdmissionMultiple, new[] { _countDiedAdmission.ToString(), notificationFormat[1] });
                    }
                    iconName = "BuildingIconGraveyard";
                    break;
                
                // Same argument layout and flow as PatientDiedAdmission, but with its own key,
                // counter and hide entry.
                case CommunicateType.PatientDiedWaiting:
                    var patientDiedInAdmissionWaitingFile = new LocalisedString(CommunicatePatientDiedInAdmissionAwaitingOperation);
                    if (patientDiedInAdmissionWaitingFile.Value.Length + notificationFormat[0].Length > LongNameCharacterLimit)
                        notificationFormat[0] = notificationFormat[1];
                    var patientDiedInWaitingImpact = float.Parse(notificationFormat[2]);
                    notificationFormat[1] = (string)(patientDiedInWaitingImpact < -100 ? new LocalisedString(CommunicateMoraleLossHigh)
                        : patientDiedInWaitingImpact < -10 ? new LocalisedString(CommunicateMoraleLossMedium)
                        : new LocalisedString(CommunicateMoraleLossLow));
                    _communicate = ParseText(patientDiedInAdmissionWaitingFile, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.PatientDiedWaiting);
                    _countDiedWaiting++;
                    if (_countDiedWaiting > 1)
                    {
                        _communicate = ParseText(CommunicatePatientDiedInAdmissionAwaitingOperationMultiple, new[] { _countDiedWaiting.ToString(), notificationFormat[1] });
                    }
                    iconName = "BuildingIconGraveyard";
                    break;

                // Same argument layout as the other death cases, with the denied counter.
                case CommunicateType.PatientDiedDenied:
                    var patientDiedInDeniedFile = new LocalisedString(CommunicatePatientDiedInAdmissionDenied);
                    if (patientDiedInDeniedFile.Value.Length + notificationFormat[0].Length > LongNameCharacterLimit)
                        notificationFormat[0] = notificationFormat[1];
                    float patientDiedInDeniedImpact = float.Parse(notificationFormat[2]);
                    notificationFormat[1] = (string)(patientDiedInDeniedImpact < -100 ? new LocalisedString(CommunicateMoraleLossHigh)
                        :  patientDiedInDeniedImpact < -10 ? new LocalisedString(CommunicateMoraleLossMedium)
                        : new LocalisedString(CommunicateMoraleLossLow));
                    // The template is passed as the key constant, which ParseText converts to a
                    // LocalisedString. The LocalisedString built above is used only for the length
                    // check.
                    _communicate = ParseText(CommunicatePatientDiedInAdmissionDenied, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.PatientDiedDenied);
                    _countDiedDenied++;
                    if (_countDiedDenied > 1)
                    {
                        _communicate = ParseText(CommunicatePatientDiedInAdmissionDeniedMultiple, new[] { _countDiedDenied.ToString(), notificationFormat[1] });
                    }
                    iconName = "BuildingIconGraveyard";
                    break;
                
                case CommunicateType.PatientDiedCarried:
                    _communicate = ParseText(CommunicateCarriedDied, notificationFormat);
                    iconName = "BuildingIconGraveyard";
                    break;

                // Layout differs from the other death cases: the impact is read from [1] (so at
                // least two arguments are needed) and there is no name-length check. The counter
                // is incremented before the text is chosen.
                case CommunicateType.OperationFailed:
                    HidesCommunicates.Add(CommunicateType.OperationFailed);
                    _countDiedOperation++;
                    var operationFailedImpact = float.Parse(notificationFormat[1]);
                    notificationFormat[1] = (string)(operationFailedImpact < -100 ? new LocalisedString(CommunicateMoraleLossHigh)
                        : operationFailedImpact < -10 ? new LocalisedString(CommunicateMoraleLossMedium)
                        : new LocalisedString(CommunicateMoraleLossLow));
                    // A count of 1 uses the single template with all arguments. A count of 2 or
                    // more uses the multiple template with the count and the morale text.
                    _communicate = _countDiedOperation > 1
                        ? ParseText(CommunicatePatientDiedInOperationMultiple, new[] { _countDiedOperation.ToString(), notificationFormat[1] })
                        : ParseText(CommunicatePatientDiedInOperation, notificationFormat);
                    iconName = "Bulding_Icon4";
                    break;

                case CommunicateType.DoctorOverworked:
                    _communicate = ParseText(CommunicateDoctorOverwork, notificationFormat);
                    iconName = "Bulding_Icon2";
                    break;

                // Needs at least three arguments. After the length check, [2] is copied into [1],
                // so the template's {1} receives the third argument.
                case CommunicateType.DoctorWaiting:
                    var waitingNextName = new LocalisedString(CommunicateDoctorWaiting);
                    // The same 150-character limit as the death cases, written with the class
                    // name.
                    if (waitingNextName.Value.Length + notificationFormat[0].Length > CallbackParamBuilder.LongNameCharacterLimit)
                        notificationFormat[0] = notificationFormat[1];
                    notificationFormat[1] = notificationFormat[2];
                    _communicate = ParseText(waitingNextName, notificationFormat);
                    // Hides both doctor-waiting types and both admission-patient types.
                    HidesCommunicates.Add(CommunicateType.DoctorWaiting);
                    HidesCommunicates.Add(CommunicateType.DoctorsWaiting);
                    HidesCommunicates.Add(CommunicateType.AdmissionPatient);
                    HidesCommunicates.Add(CommunicateType.AdmissionPatients);
                    iconName = "Bulding_Icon2";
                    break;

                case CommunicateType.DoctorsWaiting:
                    _communicate = ParseText(CommunicateDoctorsWaiting, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.DoctorWaiting);
                    HidesCommunicates.Add(CommunicateType.DoctorsWaiting);
                    HidesCommunicates.Add(CommunicateType.AdmissionPatient);
                    HidesCommunicates.Add(CommunicateType.AdmissionPatients);
                    iconName = "Bulding_Icon2";
                    break;

                case CommunicateType.RehabNoNurses:
                    _communicate = ParseText(CommunicateNoNurseRehab, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.RehabNoNurses);
                    iconName = "BuildingIconRehabTent";
                    break;

                case CommunicateType.RehabNursesExhausted:
                    _communicate = ParseText(CommunicateNursesExhaustedRehab, notificationFormat);
                    iconName = "BuildingIconRehabTent";
                    break;

                // Rehab results use only the length check; there is no morale conversion and no
                // counter.
                case CommunicateType.PatientFinishedRehabNormal:
                    var patientRehabPositiveName = new LocalisedString(CommunicateRehabFull);
                    if (patientRehabPositiveName.Value.Length + notificationFormat[0].Length > LongNameCharacterLimit)
                        notificationFormat[0] = notificationFormat[1];
                    _communicate = ParseText(patientRehabPositiveName, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.PatientFinishedRehabNormal);
                    iconName = "BuildingIconRehabTent";
                    break;

                case CommunicateType.PatientFinishedRehabDisability:
                    var patientRehabNegativeFile = new LocalisedString(CommunicateRehabDisability);
                    if (patientRehabNegativeFile.Value.Length + notificationFormat[0].Length > LongNameCharacterLimit)
                        notificationFormat[0] = notificationFormat[1];
                    _communicate = ParseText(patientRehabNegativeFile, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.PatientFinishedRehabDisability);
                    iconName = "Quest_SampleIcon";
                    break;

                case CommunicateType.RehabOverflow:
                    _communicate = ParseText(CommunicateRehabOverflow, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.RehabOverflow);
                    _stayOnTop = true;
                    iconName = "BuildingIconRehabTent";
                    break;

                case CommunicateType.RehabPatientsWaitingDecision:
                    _communicate = ParseText(CommunicateRehabPatientsWaitingDecision, notificationFormat);
                    iconName = "BuildingIconRehabTent";
                    break;

                case CommunicateType.EmergencyMeasuresUsed:
                    _communicate = ParseText(CommunicateEmergencyUsed, notificationFormat);
                    iconName = "SampleIcon3";
                    break;

                case CommunicateType.AdvancedCcsNoMedics:
                    _communicate = ParseText(CommunicateNoMedicsCcs, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.AdvancedCcsNoMedics);
                    HidesCommunicates.Add(CommunicateType.AdvancedCcsUnderstaffedMedics);
                    iconName = "BuildingIconCCS";
                    break;

                case CommunicateType.AdvancedCcsUnderstaffedMedics:
                    _communicate = ParseText(CommunicateNotEnoughMedicsCcs, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.AdvancedCcsNoMedics);
                    HidesCommunicates.Add(CommunicateType.AdvancedCcsUnderstaffedMedics);
                    iconName = "BuildingIconCCS";
                    break;

                case CommunicateType.AdvancedCcsMedicsExhausted:
                    _communicate = ParseText(CommunicateMedicsExhaustedCcs, notificationFormat);
                    iconName = "BuildingIconCCS";
                    break;

                case CommunicateType.AttackStarted:
                    _communicate = ParseText(CommunicateAttackStarts, notificationFormat);
                    iconName = "UnitIcoGermanSoldier";
                    break;

                case CommunicateType.AttackEnded:
                    _communicate = ParseText(CommunicateAttackEnds, notificationFormat);
                    iconName = "UnitIcoGermanSoldier";
                    break;

                case CommunicateType.SoldierDeserted:
                    _communicate = ParseText(CommunicateSoldierDeserted, notificationFormat);
                    iconName = "Layer 2";
                    break;

                case CommunicateType.SoldierCommittedSuicide:
                    _communicate = ParseText(CommunicateSoldierSuicide, notificationFormat);
                    iconName = "Layer 2";
                    break;

                case CommunicateType.SoldierSufferedBreakdown:
                    _communicate = ParseText(CommunicateSoldierBreakdown, notificationFormat);
                    iconName = "Layer 2";
                    break;

                case CommunicateType.AttackImmediate:
                    _communicate = ParseText(CommunicateAttackIn12Hours, notificationFormat);
                    iconName = "UnitIcoGermanSoldier";
                    break;

                // The resource cases set no icon name, so the fallback after the switch uses their
                // last format argument as the icon name.
                case CommunicateType.ResourceCapReached:
                    _communicate = ParseText(CommunicateResourceCapReached, notificationFormat);
                    break;

                case CommunicateType.ResourceEqualTo0:
                    _communicate = ParseText(CommunicateResourceEqualTo0, notificationFormat);
                    break;

                case CommunicateType.ResourceFallsBelowCap:
                    _communicate = ParseText(CommunicateResourceLow, notificationFormat);
                    break;

                case CommunicateType.NoRawMaterialsProduction:
                    _communicate = ParseText(CommunicateResourceNoMoreRawMaterials, notificationFormat);
                    break;

                case CommunicateType.UnitsGivenFood:
                    _communicate = ParseText(CommunicateFoodGiven, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.UnitsGivenFood);
                    iconName = "cui_kitchen";
                    break;

                case CommunicateType.NotAllUnitsGivenFood:
                    _communicate = ParseText(CommunicateNotEnoughFoodGiven, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.NotAllUnitsGivenFood);
                    iconName = "cui_kitchen";
                    break;

                // No morale conversion here. Once the count passes 1, the multiple template
                // receives the count and argument [1] as given, so at least two arguments are
                // needed from the second starvation death onward.
                case CommunicateType.StarvationDeath:
                    _communicate = ParseText(CommunicateStarvationDeath, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.StarvationDeath);
                    _countDiedStarved++;
                    if (_countDiedStarved > 1)
                    {
                        // The name and every other argument are dropped from the multiple text.
                        _communicate = ParseText(CommunicateStarvationDeathMultiple, new[] { _countDiedStarved.ToString(), notificationFormat[1] });
                    }
                    iconName = "BuildingIconGraveyard";
                    break;

                case CommunicateType.TruckArrivedDepot:
                    _communicate = ParseText(CommunicateTruckDepotArrived, notificationFormat);
                    iconName = "SampleIcon2";
                    break;

                case CommunicateType.TruckDepotSendBack:
                    _communicate = ParseText(CommunicateTruckDepotSentBack, notificationFormat);
                    iconName = "SampleIcon2";
                    break;

                case CommunicateType.TruckArrivedHospital:
                    _communicate = ParseText(CommunicateTruckDepotReturned, notificationFormat);
                    iconName = "SampleIcon2";
                    break;

                case CommunicateType.ConstructionFinished:
                    _communicate = ParseText(CommunicateConstructionFinished, notificationFormat);
                    iconName = "Bulding_Icon5";
                    break;

                case CommunicateType.NoMedicsCemetery:
                    _communicate = ParseText(CommunicateNoMedicsCemetery, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.NoMedicsCemetery);
                    HidesCommunicates.Add(CommunicateType.NotEnoughMedicsCemetery);
                    iconName = "BuildingIconGraveyard";
                    break;

                case CommunicateType.NotEnoughMedicsCemetery:
                    _communicate = ParseText(CommunicateNotEnoughMedicsCemetery, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.NoMedicsCemetery);
                    HidesCommunicates.Add(CommunicateType.NotEnoughMedicsCemetery);
                    iconName = "BuildingIconGraveyard";
                    break;

                case CommunicateType.MedicsExhaustedCemetery:
                    _communicate = ParseText(CommunicateMedicsExhaustedCemetery, notificationFormat);
                    iconName = "BuildingIconGraveyard";
                    break;

                case CommunicateType.RationsChanged:
                    _communicate = ParseText(CommunicateRationsChanged, notificationFormat);
                    iconName = "cui_kitchen";
                    break;

                case CommunicateType.DoctorWaitingNoMedicine:
                    _communicate = ParseText(CommunicateDoctorWaitingNoMedicine, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.DoctorWaitingNoMedicine);
                    HidesCommunicates.Add(CommunicateType.DoctorsWaitingNoMedicine);
                    iconName = "Bulding_Icon2";
                    break;

                case CommunicateType.DoctorsWaitingNoMedicine:
                    _communicate = ParseText(CommunicateDoctorsWaitingNoMedicine, notificationFormat);
                    HidesCommunicates.Add(CommunicateType.DoctorWaitingNoMedicine);
                    HidesCommunicates.Add(CommunicateType.DoctorsWaitingNoMedicine);
                    iconName = "Bulding_Icon2";
                    break;
            }
            
            // Every typed prompt fades out in the readable centre style, whatever the case.
            _endEffect = TimerEndEffect.FadingCenterReadable;

            // Used when the case set no icon name, for example the resource cases and types with
            // no case. The last format argument is then taken as the icon name.
            if (string.IsNullOrEmpty(iconName) && notificationFormat.Length > 0)
                iconName = notificationFormat[^1];
            // An empty name is still looked up; the result only matters if FindIcon returns a
            // sprite.
            var find = IconContainer.FindIcon(iconName);
            // Unity's object-to-bool test is true only for a non-null, not destroyed object. If
            // the lookup fails, _icon keeps its earlier value.
            if (find)
                _icon = find;

            _format = NotificationFormat.None;
            return this;
        }

        /// <summary>
        /// Makes a simple notification without any special interactions
        /// </summary>
        /// <param name="text">Message</param>
        /// <param name="notificationIcon">Icon to use with the notification</param>
        /// <param name="notificationFormat">Format strings</param>
        /// <returns></returns>
        public CallbackParamBuilder SimpleNotification(LocalisedString text, Sprite notificationIcon = null, params string[] notificationFormat)
        {
            // Sets only text, format and icon. Timer, end effect, type and hidden types keep what
            // Prepare set (timer 0, DestroyIcon), or what the last build left if Prepare was
            // skipped.
            _communicate = ParseText(text, notificationFormat);
            _format = NotificationFormat.None;
            // Unity's overloaded == also treats a destroyed sprite as null, so both cases fall
            // back to IconContainer.NotificationInfo.
            _icon = notificationIcon == null ? IconContainer.NotificationInfo : notificationIcon;
            return this;
        }

        /// <summary>
        /// Resolves a localised template and fills it with the caller's arguments. With random set,
        /// it first switches to ValueRandom from the LocalisedString.
        /// </summary>
        private static string ParseText(LocalisedString text, string[] format, bool random = false)
        {
            if (random)
                text = text.ValueRandom;
            // A null or empty argument array returns the template as is, so braces in it stay
            // literal. Otherwise string.Format is used, which throws FormatException if the
            // template refers to more arguments than were passed.
            return format is { Length: > 0 } ? string.Format((string)text, format) : (string)text;
        }

        /// <summary>
        /// Makes a simple notification without any special interactions that expires in
        /// </summary>
        /// <param name="text">message</param>
        /// <param name="time">seconds on screen</param>
        /// <param name="notificationIcon">notification icon</param>
        /// <returns></returns>
        public CallbackParamBuilder SimpleNotificationExpiration(string text, float time, Sprite notificationIcon = null)
        {
            // The string is converted to LocalisedString for SimpleNotification. The timer and end
            // effect are then replaced, so this message expires after the given time and fades.
            SimpleNotification(text, notificationIcon);
            _timer = time;
            _endEffect = TimerEndEffect.FadingCenterReadable;
            return this;
        }


        /// <summary>
        /// Resets the counter of the type currently being built. PromptCenter calls it when the gap
        /// since that type's last prompt exceeds the window.
        /// </summary>
        private static void RemoveNotification()
        {
            RemoveNotification(_communicateType);
        }

        /// <summary>
        /// Only the five counted death types have a counter to reset. Any other type, including the
        /// ones listed without a body, has no effect. The callback made by Create also calls this.
        /// </summary>
        private static void RemoveNotification(CommunicateType type)
        {
            switch (type)
            {
                case CommunicateType.PatientDiedAdmission:
                    _countDiedAdmission = 0;
                    break;
                case CommunicateType.PatientDiedWaiting:
                    _countDiedWaiting = 0;
                    break;
                case CommunicateType.OperationFailed:
                    _countDiedOperation = 0;
                    break;
                case CommunicateType.PatientDiedDenied:
                    _countDiedDenied = 0;
                    break;
                case CommunicateType.StarvationDeath:
                    _countDiedStarved = 0;
                    break;
                case CommunicateType.AdmissionOverflow:
                case CommunicateType.AdmissionPatients:
                case CommunicateType.PatientDiedCarried:
                    break;
            }
        }

        /// <summary>
        /// All builder state is static and shared by every caller. A second Prepare made before
        /// Create for the first message overwrites the first message's settings.
        /// </summary>
        private static string _communicate;
        private static CommunicateType _communicateType;
        /// <summary>
        /// Cleared by ResetDefaults and reused across builds. Create copies it into a new int list,
        /// so clearing it later leaves built params unchanged.
        /// </summary>
        private static readonly List<CommunicateType> HidesCommunicates = new();
        private static Sprite _icon;
        private static float _timer;
        private static bool _autoEnd;
        private static bool _stayOnTop;
        private static TimerEndEffect _endEffect;
        private static NotificationFormat _format;
        /// <summary>
        /// Death counters persist across builds. They are reset by ResetCounters, by the 120-unit
        /// gap check, or by the callback of a built notification of the same type.
        /// </summary>
        private static int _countDiedAdmission;
        private static int _countDiedCarried;
        private static int _countDiedWaiting;
        private static int _countDiedDenied;
        private static int _countDiedOperation;
        private static int _countDiedStarved;
        #endregion notification presets
        #region building

        /// <summary>
        /// Turns the current static settings into a CallbackParam. Call it after Prepare and one
        /// preset; it does not reset anything itself.
        /// </summary>
        public Base.CallbackParam Create()
        {
            //this should be turned to ints because the CallbackParam type is an external mod
            //we don't have access to the enumerator for this ref.
            //fortunately these are internal to this mod and can be exchanged without compatibility
            var hides = new List<int>();
            foreach (var t in HidesCommunicates)
            {
                hides.Add((int)t);
            }
            
            // A local copy for the lambda to capture. The callback then resets the counter for
            // this message's type, even after later builds have changed the static
            // _communicateType.
            var communicateType = _communicateType;
            // The colour comes from the type's impact entry. The final argument is the callback
            // that resets this type's death counter.
            return new Base.CallbackParam(_communicate, (int)_communicateType, GetImpactColor(_communicateType), hides, _icon, _timer, _endEffect, _autoEnd, _format, _stayOnTop, () => RemoveNotification(communicateType));
        }

        #endregion building

        #region impacts = what is the impact on the hospital for each type of notification

        /// <summary>
        /// Colour for each notification type. Types missing here, such as DoctorWaitingNoMedicine
        /// and DoctorsWaitingNoMedicine, fall back to neutral in GetImpactColor. Color is a struct,
        /// so the IconContainer colours are copied once when this static dictionary is initialised.
        /// </summary>
        private static readonly Dictionary<CommunicateType, Color> _communicateImpacts = new()
        {
            { CommunicateType.Generic, NeutralColor },
            { CommunicateType.AdmissionNoNurses, NegativeColor },
            { CommunicateType.AdmissionNursesExhausted, NegativeColor },
            { CommunicateType.AdmissionPatient, NeutralColor },
            { CommunicateType.AdmissionPatients, NeutralColor },
            { CommunicateType.AdmissionOverflow, NegativeColor },
            { CommunicateType.PatientDiedAdmission, NegativeColor },
            { CommunicateType.PatientDiedWaiting, NegativeColor },
            { CommunicateType.PatientDiedCarried, NegativeColor },
            { CommunicateType.PatientDiedDenied, NegativeColor },
            { CommunicateType.OperationFailed, NegativeColor },
            { CommunicateType.DoctorOverworked, NegativeColor },
            { CommunicateType.DoctorWaiting, NeutralColor },
            { CommunicateType.DoctorsWaiting, NeutralColor },
            { CommunicateType.RehabNoNurses, NegativeColor },
            { CommunicateType.PatientFinishedRehabNormal, PositiveColor },
            { CommunicateType.PatientFinishedRehabDisability, NeutralColor },
            { CommunicateType.RehabOverflow, NegativeColor },
            { CommunicateType.RehabPatientsWaitingDecision, NeutralColor },
            { CommunicateType.EmergencyMeasuresUsed, NeutralColor },
            { CommunicateType.AdvancedCcsNoMedics, NegativeColor },
            { CommunicateType.AdvancedCcsUnderstaffedMedics, NegativeColor },
            { CommunicateType.AdvancedCcsMedicsExhausted, NegativeColor },
            { CommunicateType.AttackStarted, NegativeColor },
            { CommunicateType.AttackEnded, PositiveColor },
            { CommunicateType.SoldierDeserted, NegativeColor },
            { CommunicateType.SoldierCommittedSuicide, NegativeColor },
            { CommunicateType.SoldierSufferedBreakdown, NegativeColor },
            { CommunicateType.AttackImmediate, NeutralColor },
            { CommunicateType.NewPoiDiscovered, PositiveColor },
            { CommunicateType.ResourceCapReached, NeutralColor },
            { CommunicateType.ResourceEqualTo0, NegativeColor },
            { CommunicateType.ResourceFallsBelowCap, NegativeColor },
            { CommunicateType.NoRawMaterialsProduction, NegativeColor },
            { CommunicateType.UnitsGivenFood, PositiveColor },
            { CommunicateType.NotAllUnitsGivenFood, NegativeColor },
            { CommunicateType.StarvationDeath, NegativeColor },
            { CommunicateType.TruckArrivedDepot, NeutralColor },
            { CommunicateType.TruckDepotSendBack , NeutralColor },
            { CommunicateType.TruckArrivedHospital , NeutralColor },
            { CommunicateType.ConstructionFinished , PositiveColor },
            { CommunicateType.NoMedicsCemetery , NegativeColor },
            { CommunicateType.NotEnoughMedicsCemetery , NegativeColor },
            { CommunicateType.RationsChanged , NeutralColor },
            { CommunicateType.RehabNursesExhausted , NegativeColor },
            { CommunicateType.MedicsExhaustedCemetery, NegativeColor },
        };

        #endregion impacts

        #region auxiliary
        //note: iconcontainer icons could be assigned without this approach of static properties
        private static Color NegativeColor => IconContainer.NegativeColor;

        private static Color PositiveColor => IconContainer.PositiveColor;
        
        private static Color NeutralColor => IconContainer.NeutralColor;

        /// <summary>
        /// Looks up the type's colour and returns the neutral colour for any type with no entry.
        /// </summary>
        private Color GetImpactColor(CommunicateType type)
        {
            return _communicateImpacts.GetValueOrDefault(type, NeutralColor);
        }
        #endregion auxiliary
        #region time

        /// <summary>
        /// An instance field, but the builder has only one instance, so in practice it is global.
        /// Neither ResetDefaults nor ResetCounters clears it.
        /// </summary>
        private readonly Dictionary<CommunicateType, int> lastCommunicateTimes = new();
        /// <summary>
        /// Gap, in DayTimeController.FullDate units, after which a type's death counter starts
        /// over; the comparison is strictly greater than.
        /// </summary>
        private const int MultipleNotificationTime = 120;

        #endregion time
    }
}
