/*
 * Drives a rehab patient card: it shows the patient's name, photo, VIP marker, combat power
 * markers and a progress bar that fill as rehab advances, plus the remaining time and release
 * date. Soldiers without a disability get a drafts and morale release line, and every other
 * patient gets a category stamp instead. RehabPatientCard hands the work to its CardDetails:
 * AssignPatient saves the layout once and fills the card with random offsets, and each Update
 * refreshes progress while a patient is set. The release texts come from localized templates held
 * in StringBuilders, whose numbers are written into placeholder slots, and the builders are
 * rebuilt only when the language changes.
 */
using Base;
using FMODUnity;
using System.Globalization;
using System.Text;
using TMPro;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.VFX;

namespace FieldHospital
{
    public class RehabPatientCard : PatientCard
    {
        [System.Serializable]
        public class CardDetails
        {
            private static readonly string RELEASE_EFFECTS_KEY_MD = "HUD_Rehab_Release_Effects_Md";
            private static readonly string RELEASE_EFFECTS_KEY_MORALE = "HUD_Rehab_Release_Effects_Morale";
            private static readonly string WAITING_DECISION = "HUD_Waiting_Decision";
            private static readonly string STAMP_CIVILIAN_MALE = "civilian_male";
            private static readonly string STAMP_CIVILIAN_FEMALE = "civilian_female";
            private static readonly string STAMP_STAFF = "cui_workers_list_short";
            private static readonly string STAMP_CAPTIVE = "Stamp_Captive";
            private static readonly string STAMP_DISABLED = "Operation_Watermark_Unfit";

            [SerializeField]
            private Transform background;
            [SerializeField]
            private TMP_Text name;
            [SerializeField]
            private PhotoFrame image;
            [SerializeField]
            private GameObject vipMarker;
            [SerializeField]
            private RehabPatientCardCombatPower[] combatPowerMarkers;
            [SerializeField]
            private Transform rehabProgress;
            [SerializeField]
            private TMP_Text rehabProgressText;
            [SerializeField]
            private TMP_Text rehabReleaseDate;

            [SerializeField]
            private TextFormattable rehabReleaseEffectMd;
            [SerializeField]
            private TextFormattable rehabReleaseEffectMorale;
            [SerializeField]
            private GameObject releaseEffectsParent;

            [SerializeField]
            private GameObject nonReleaseStampParent;
            [SerializeField]
            private TMP_Text nonReleaseStamp;


            private ActorHuman _patient;
            /// <summary>
            /// Guards SaveOriginalPos so the layout is captured only the first time; capturing it
            /// again after a random offset would save the shifted position as the base.
            /// </summary>
            private bool _originalPosSet = false;

            private Vector3 imageOrginalPos;
            private Vector3 nonReleaseStampOrginalPos;
            /// <summary>
            /// Base Z rotation of the stamp, passed to SetRandomPosition so its random tilt starts
            /// from the authored angle.
            /// </summary>
            private float nonReleaseStampInitialRotation;

            //rehabReleaseEffect
            private StringBuilder _releaseEffectsBuilderMd;
            private StringBuilder _releaseEffectsBuilderMorale;
            /// <summary>
            /// Indexes of the "%d" and "%mm" placeholders in the localized templates; digits are
            /// written at these places instead of formatting a new string.
            /// </summary>
            private int _releaseEffectsDraftsMarker;
            private int _releaseEffectsMoraleMarker;

            /// <summary>
            /// Starts null, so the first RefreshReleaseBuilderIfNeeded always builds the templates.
            /// </summary>
            private string _lastLanguage;

            public ActorHuman Patient => _patient;

            /// <summary>
            /// Looked up by name on every access; the as cast yields null when the state is not an
            /// ActorStateRehab.
            /// </summary>
            private ActorStateRehab Rehab => Patient.GetStateOfType("rehab") as ActorStateRehab;

            /// <summary>
            /// Grows as TimePercentage falls, e.g. a TimePercentage of 0.25 gives 0.75.
            /// </summary>
            private float RehabLerp => 1f - Rehab.State.TimePercentage;

            private int CombatPower
            {
                get
                {
                    PlayersManager.GetPlayerAgent(0);
                    // Clamped to 1..upgrade_max_int, so a CombatPower param of 0 still counts as 1
                    // for the gains below.
                    return Mathf.Clamp((int)Patient.GetParam("CombatPower"), 1, GameData.Etc.combat_power.upgrade_max_int);
                }
            }

            /// <summary>
            /// E.g. combat power 3 with morale_per_cp_int 5 gives 15, shown later as "1.5".
            /// </summary>
            public int MoraleGain => CombatPower * GameData.Etc.sending_soldiers.morale_per_cp_int;
            public int DraftsGain => CombatPower * GameData.Etc.sending_soldiers.drafts_per_cp_int;

            private Transform ImagePos => image.transform;
            private Transform NonReleaseStamp => nonReleaseStampParent.transform;

            public void SaveOriginalPos()
            {
                if (_originalPosSet) return;

                _originalPosSet = true;
                imageOrginalPos = ImagePos.localPosition;
                nonReleaseStampOrginalPos = NonReleaseStamp.localPosition;
                nonReleaseStampInitialRotation = NonReleaseStamp.localEulerAngles.z;
            }

            private void ResetPositions()
            {
                ImagePos.localPosition = imageOrginalPos;

                NonReleaseStamp.localPosition = nonReleaseStampOrginalPos;
            }

            public float GetWidth()
            {
                // Without a background the card falls back to width 1.
                if (!background) return 1f;

                return background.localScale.x;
            }

            public void UpdateProgress()
            {
                RefreshReleaseBuilderIfNeeded();

                float lerp;
                if (Patient.IsJob("soldier"))
                {
                    PlayersManager.GetPlayerAgent(0);
                    int combatPowerUnit = (int)Patient.GetParam("CombatPower");
                    for (int i = 0; i < combatPowerMarkers.Length; i++)
                    {
                        // Each marker covers 1/combatPowerUnit of progress: with 4 units and
                        // RehabLerp 0.6, markers 0 to 3 start at 0, 0.25, 0.5 and 0.75 and get
                        // fills 2.4, 1.4, 0.4 and -0.6; markers at index 4 or above are inactive.
                        float markerStart = (i * 1f) / combatPowerUnit;
                        float fill = (RehabLerp - markerStart) * combatPowerUnit;
                        bool active = i < combatPowerUnit;
                        combatPowerMarkers[i].Fill(active, fill);
                    }
                }

                RefreshRemainingTime(out lerp);
                // The bar's X scale is the lerp, which RefreshRemainingTime forces to 1 while a
                // decision is pending.
                rehabProgress.localScale = new Vector3(lerp, 1f, 1f);
            }

            private void RefreshRemainingTime(out float lerp)
            {
                lerp = RehabLerp;

                // A remaining time of 1 with no PostRehabDecision yet shows the waiting text and a
                // full bar instead of a countdown.
                if (Rehab.State.RemainingTime == 1 && Patient.GetParam("PostRehabDecision") == 0)
                {
                    rehabProgressText.SetText(GameData.Lang[WAITING_DECISION]);
                    lerp = 1f;
                }
                else
                {
                    var remTime = (int)Rehab.GetRemainingRealTime();

                    // When rehab cannot progress, the no-nurse text replaces the countdown.
                    if (Rehab.CanProgressRehab())
                        RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(this.rehabProgressText, remTime);
                    else
                        rehabProgressText.SetText(GameData.Lang["UI_REHAB_NO_NURSE_INTERIOR"]);
                }

                // The release date is the current full date plus the remaining real time truncated
                // to int, and it is filled in both branches.
                RealTimeUtility.FillDateElaborate(rehabReleaseDate, DayTimeController.FullDate + (int)Rehab.GetRemainingRealTime());
            }

            private void RefreshReleaseBuilderIfNeeded()
            {
                // Rebuilding only on a language change keeps per-frame updates from allocating new
                // builders.
                if (_lastLanguage == GameData.CurrentLanguage) return;

                _lastLanguage = GameData.CurrentLanguage;

                string baseTextMd = GameData.Lang[RELEASE_EFFECTS_KEY_MD];
                // Each builder starts as a copy of the template; the digits written later
                // overwrite template characters in place.
                _releaseEffectsBuilderMd = new StringBuilder(baseTextMd, baseTextMd.Length);

                string baseTextMorale = GameData.Lang[RELEASE_EFFECTS_KEY_MORALE];
                _releaseEffectsBuilderMorale = new StringBuilder(baseTextMorale, baseTextMorale.Length);

                _releaseEffectsDraftsMarker = baseTextMd.IndexOf("%d");
                _releaseEffectsMoraleMarker = baseTextMorale.IndexOf("%mm");

                // Turns "%mm" into a digit, the culture's decimal separator and a digit, so that
                // after filling, a MoraleGain of 15 reads "1.5" with a "." separator.
                _releaseEffectsBuilderMorale[_releaseEffectsMoraleMarker + 1] = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
            }

            private void RefreshReleaseEffectsData()
            {
                // Writes DraftsGain into the template at the "%d" placeholder, which spans two
                // characters from the marker.
                TextUtility.FillIntToStringBuilder(_releaseEffectsBuilderMd, DraftsGain, _releaseEffectsDraftsMarker, _releaseEffectsDraftsMarker + 2, true);
                rehabReleaseEffectMd.SetText(_releaseEffectsBuilderMd.ToString());

                TextUtility.FillIntToStringBuilder(_releaseEffectsBuilderMorale, MoraleGain / 10, _releaseEffectsMoraleMarker + 0, _releaseEffectsMoraleMarker + 0); //index 1 reserved for decimal dot
                // The units digit goes two characters after the marker, past the separator, e.g.
                // 15 % 10 = 5.
                TextUtility.FillIntToStringBuilder(_releaseEffectsBuilderMorale, MoraleGain % 10, _releaseEffectsMoraleMarker + 2, _releaseEffectsMoraleMarker + 2);
                rehabReleaseEffectMorale.SetText(_releaseEffectsBuilderMorale.ToString());
            }

            public void Dispose()
            {
                // Drops only the patient reference; the UI keeps what it last showed.
                _patient = null;
            }

            /// <summary>
            /// UpdateProgress must run before RefreshReleaseEffectsData, because it builds the
            /// release StringBuilders and markers that RefreshReleaseEffectsData writes into.
            /// </summary>
            public void SetData(ActorHuman patient, bool setRandomPositions = false)
            {
                _patient = patient;
                name.SetText(patient.ToStringShort(), true);
                image.SetAvatar(patient, true);
                UpdateProgress();
                RefreshReleaseEffectsData();

                if (vipMarker)
                    vipMarker.SetActive(patient.GetParam("vip") > 0f);

                // Only soldiers without a disability show release effects; every other patient
                // shows a stamp in their place.
                bool hasReleaseHeader = patient.IsJob("soldier") && !patient.HasState("disability");
                releaseEffectsParent.SetActive(hasReleaseHeader);
                nonReleaseStampParent.SetActive(!hasReleaseHeader);
                if (!hasReleaseHeader)
                {
                    if (setRandomPositions)
                    {
                        MonoSingleton<AdmissionTableManager>.Instance.SetRandomPosition(NonReleaseStamp, patient, 67, 0.25f, 5f, nonReleaseStampInitialRotation);
                    }

                    // The staff stamp is the fallback, and the first matching job check below
                    // wins.
                    var stampType = STAMP_STAFF;
                    if (patient.IsJob("civilian_female"))
                        stampType = STAMP_CIVILIAN_FEMALE;
                    else if (patient.IsJob("civilian_male"))
                        stampType = STAMP_CIVILIAN_MALE;
                    else if (patient.IsJob("enemy_soldier"))
                        stampType = STAMP_CAPTIVE;
                    else if (patient.IsJob("soldier") && patient.HasState("disability"))
                        stampType = STAMP_DISABLED;

                    nonReleaseStamp.SetText(GameData.Lang[stampType]);
                }

                if (setRandomPositions)
                {
                    // Restores the saved local positions before the photo is offset, so offsets do
                    // not build up across assignments.
                    ResetPositions();
                    MonoSingleton<AdmissionTableManager>.Instance.SetRandomPosition(ImagePos, patient, 7, 0.25f, 5f, 0f);
                }
            }

            public void RefreshData()
            {
                // Skips the refresh when no patient is set, as after Dispose.
                if (Patient)
                {
                    SetData(Patient, false);
                    // SetData has already updated progress; this call refreshes the time and date
                    // texts once more and discards the lerp.
                    RefreshRemainingTime(out _);
                }
            }
        }

        [SerializeField]
        private CardDetails details;

        public CardDetails Details => details;

        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Each assignment saves the layout once and then fills the card with random offsets.
        /// </summary>
        public override void AssignPatient(ActorHuman patient)
        {
            base.AssignPatient(patient);

            //Call this whenever a new actor receives the card.
            details.SaveOriginalPos();

            // Random positions are used only here; RefreshCardData passes false so an existing
            // card keeps its layout.
            details.SetData(patient, true);
        }

        protected override void Update()
        {
            base.Update();

            // Cards without a patient skip the progress refresh.
            if (Patient == null)
                return;

            details.UpdateProgress();
        }

        /// <summary>
        /// The card is marked for disposal as soon as its patient no longer has a rehab state.
        /// </summary>
        protected override bool ShouldBeDisposed => !Patient.HasState("rehab");

        protected override void OnAssignBox(PatientCardBox box, bool refreshCounters = true)
        {
            base.OnAssignBox(box);
        }

        protected override void OnChangeAssignedBox(PatientCardBox box, PatientCardBox previousBox)
        {
            base.OnChangeAssignedBox(box, previousBox);
        }

        public override void Focus()
        {
            base.Focus();

            // Focusing a card also queues its patient in the rehab table's inspect panel.
            MonoSingleton<RehabTableManager>.Instance.PatientInspect.QueuePatient(Patient);
        }

        public override void Defocus()
        {
            base.Defocus();
        }

        public override bool ShouldBeBefore(PatientCard other, PatientCardBox box)
        {
            return base.ShouldBeBefore(other, box);
        }

        public override float GetCardWidth()
        {
            // The card's width is the X scale of the background, or 1 when there is no background.
            return details.GetWidth();
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public void RefreshCardData()
        {
            // Repopulates texts and markers for the current patient without moving the photo.
            details.SetData(Patient, false);
        }
    }
}
