/*
 * Fills a patient file panel from an ActorHuman: the localized document number, an optional
 * arrival date, a VIP card, pooled history rows and description rows. History rows come from the
 * pool and are all returned before the next patient is shown. QueuePatient records the requested
 * patient. Update counts a display timer down in game minutes and, once it expires, displays the
 * queued patient. When a gamepad is in use, Update also eases the scrollbar toward a target set by
 * SetScrollDir. Subclasses decide whether details may be shown and supply the model hooks, and
 * Dispose returns any displayed model to the pool.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public abstract class PatientInspect : MonoBehaviour
    {
        [SerializeField]
        private string dummyActorPool;

        [Header("Patient Details")]
        [SerializeField]
        private GameObject patientFile;
        [SerializeField]
        private List<HistoryElement> historyElements;
        [SerializeField]
        private Transform historyPlace;
        [SerializeField]
        private RectTransform historyParent;
        [SerializeField]
        private float historyParentSizeRegular;
        [SerializeField]
        private float historyParentSizeVip;
        [SerializeField]
        private GameObject vipCard;
        [SerializeField]
        private TMP_Text vipInfo;
        [SerializeField]
        private TMP_Text documentNumber;
        [SerializeField]
        private TMP_Text arriveDate;
        [SerializeField]
        private Scrollbar scrollBar;
        [SerializeField]
        private RectTransform informationParent;

        public enum DescriptionType { rank, unit, joined, born, remain, empty }
        [Serializable]
        public struct DescriptionField
        {
            public DescriptionType type;
            public RectTransform rect;
            public GameObject requiredObject;
            public TMP_Text text;
        }
        [SerializeField]
        private DescriptionField[] description;

        protected ActorHuman _queuedPatient;
        protected ActorHuman _displayedPatient;
        protected DummyActor _displayedPatientModel;
        protected Vector3 _modelScale;

        /// <summary>
        /// Counts down in game minutes only while a patient is displayed; at zero or below, any
        /// queued patient gets displayed.
        /// </summary>
        private float _displayTimer;

        private float currentScrollValue;
        private float scrollDir;

        private const string HISTORY_ELEMENT = "HUD_HistoryElement";

        protected abstract bool CanShowDetails();
        protected abstract PoolableObject GetReplacementModel();
        protected abstract void ProcessActorAnimations();
        protected abstract void OnDisposeModel();

        /// <summary>
        /// A queued patient takes precedence over the displayed one.
        /// </summary>
        public virtual ActorHuman CurrentlyInspected => _queuedPatient != null ? _queuedPatient : _displayedPatient;

        public virtual void Awake()
        {
            _modelScale = new Vector3(0.7f, 0.7f, 0.7f);
            // Replaces any serialized list, so the only history rows tracked are those this
            // instance pulled from the pool.
            historyElements = new List<HistoryElement>();
        }

        private void Update()
        {
            CheckScroll();

            // With unscaledDeltaTime 0.5 and TimeFlow 120, the timer drops by 0.5 × 120 / 60 = 1
            // in that frame.
            if (_displayedPatient != null)
                _displayTimer -= Time.unscaledDeltaTime * DayTimeController.TimeFlow / 60f;

            if (_displayTimer <= 0f)
            {
                if (_queuedPatient != null)
                    DisplayPatient();
            }
        }

        /// <summary>
        /// Acts only while a gamepad is in use, moving the scrollbar 8 × deltaTime of the remaining
        /// gap per frame, about 13% at 60 fps.
        /// </summary>
        protected void CheckScroll()
        {
            if (PlayerAgentBase.GamepadInUse)
            {
                CheckInformationScroll(ref currentScrollValue, scrollDir, scrollBar);

                if (currentScrollValue != scrollBar.value)
                {
                    scrollBar.value = Mathf.Lerp(scrollBar.value, currentScrollValue, 8 * Time.unscaledDeltaTime);
                }
            }
        }
        public void SetScrollDir(float dir)
        {
            scrollDir = dir;
        }

        /// <summary>
        /// The target is the current value plus 10% of the direction, clamped to 0..1: a value of
        /// 0.95 with dir 1 gives 1.05, clamped to 1. It is recomputed from the live value every
        /// frame, so holding a direction keeps it moving and dir 0 leaves it unchanged.
        /// </summary>
        public static void CheckInformationScroll(ref float currentScrollValue, float scrollDir, Scrollbar informationScrollbar)
        {
            currentScrollValue = informationScrollbar.value + (scrollDir * 0.1f);
            if (currentScrollValue > 1f)
            {
                currentScrollValue = 1f;
            }
            else if (currentScrollValue < 0f)
            {
                currentScrollValue = 0f;
            }
        }

        /// <summary>
        /// Details update at once when the subclass allows it. The patient is always queued, but it
        /// is displayed now only if nothing is displayed yet; otherwise Update displays it once the
        /// timer expires.
        /// </summary>
        public void QueuePatient(ActorHuman patient)
        {
            if (CanShowDetails())
                ShowDetails(patient);

            _queuedPatient = patient;

            if (_displayedPatient == null)
                DisplayPatient();
        }

        private void DisplayPatient()
        {

        }

        /// <summary>
        /// Returns the previous patient's pooled history rows first, so repeated calls do not stack
        /// entries.
        /// </summary>
        public virtual void ShowDetails(ActorHuman patient)
        {
            ClearHistory();

            patientFile.SetActive(true);

            // The number is stored as a float param, and its ToString replaces %v in the localized
            // text; for example, 42 gives 42.
            float id = patient.GetParam("patient_file_number");
            string documentNumberText = GameData.Lang["HUD_number"];
            documentNumberText = documentNumberText.Replace("%v", id.ToString());
            documentNumber.text = documentNumberText;

            // The arrival date is optional and is filled only when its text field is assigned.
            if(arriveDate)
            {
                RealTimeUtility.FillSimpleDateElaborate(arriveDate, (int)patient.GetParam("arrive_to_ccs_date"));
            }

            // Params are floats, so the VIP flag is tested against 0.5. A VIP shows the
            // description card and gets historyParentSizeVip as the history height; anyone else
            // gets a height of 150.
            if (patient.GetParam("vip") > 0.5f)
            {
                vipCard.SetActive(true);
                vipInfo.SetText(patient.Description);
                historyParent.sizeDelta = new Vector2(historyParent.sizeDelta.x, historyParentSizeVip);
            }
            else
            {
                vipCard.SetActive(false);
                historyParent.sizeDelta = new Vector2(historyParent.sizeDelta.x, 150f);
            }

            // History must be a List<Actor.HistoryEntry> here. Each entry gets a pooled row under
            // historyPlace with unit scale and zero local position, and the row is tracked for
            // ClearHistory.
            foreach (Actor.HistoryEntry entry in patient.History as List<Actor.HistoryEntry>)
            {
                HistoryElement history = ObjectPool.GetFromPool(HISTORY_ELEMENT).GetComponent<HistoryElement>();
                history.transform.SetParent(historyPlace);
                history.transform.localScale = new Vector3(1, 1, 1);
                history.transform.rotation = new Quaternion(0, 0, 0, 0);
                history.transform.localPosition = new Vector3(0, 0, 0);
                history.AssingData(entry);
                historyElements.Add(history);
            }

            // The scroll position resets for every new patient.
            scrollBar.value = 1;

            SetDescription(description, patient);

            // Forces a rebuild so sizes reflect the new text and toggled rows in this frame,
            // rather than at the next layout pass.
            if (informationParent)
                LayoutRebuilder.ForceRebuildLayoutImmediate(informationParent);
        }

        /// <summary>
        /// Each row maps its type to one patient text. Null or empty text hides the row, and the
        /// text component is optional.
        /// </summary>
        public static void SetDescription(DescriptionField[] description, ActorHuman patient)
        {
            void CheckDescField(DescriptionField field, string inf)
            {
                if(string.IsNullOrEmpty(inf))
                {
                    field.rect.gameObject.SetActive(false);
                }
                else
                {
                    field.rect.gameObject.SetActive(true);
                    if(field.text)
                        field.text.SetText(inf);
                }
            }

            foreach(var desc in description)
            {
                switch(desc.type)
                {
                    case DescriptionType.rank:
                        CheckDescField(desc, patient.RankInformation);
                        break;
                    case DescriptionType.unit:
                        CheckDescField(desc, patient.UnitInformation);
                        break;
                    case DescriptionType.joined:
                        CheckDescField(desc, patient.JoinedInformation);
                        break;
                    case DescriptionType.born:
                        CheckDescField(desc, patient.BornInformation);
                        break;
                    case DescriptionType.remain:
                        CheckDescField(desc, patient.RemainInformation);
                        break;
                    case DescriptionType.empty:
                        // A spacer row shows when it has no required object or that object is
                        // active. Because activeInHierarchy is read inside the same loop, a spacer
                        // sees the state of rows set earlier in the array.
                        desc.rect.gameObject.SetActive(desc.requiredObject == null || desc.requiredObject.activeInHierarchy);
                        break;
                }
            }

            // A second pass rebuilds each row, so every layout reflects all the toggles made
            // above.
            foreach (var desc in description)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(desc.rect);
            }
        }

        public virtual void HideDetails()
        {
            patientFile.SetActive(false);
        }

        private void ClearHistory()
        {
            foreach (var element in historyElements)
            {
                ObjectPool.ReturnToPool(element);
            }

            historyElements.Clear();
        }

        /// <summary>
        /// Clears both patient references and returns any model to the pool; OnDestroy calls it as
        /// well.
        /// </summary>
        public virtual void Dispose()
        {
            _queuedPatient = null;
            _displayedPatient = null;

            DisposeDisplayedModel();
        }

        /// <summary>
        /// The subclass hook runs first. Then scale goes back to one and the original model is
        /// restored before pooling, so the next user gets an unmodified object.
        /// </summary>
        private void DisposeDisplayedModel()
        {
            if (_displayedPatientModel == null)
                return;

            OnDisposeModel();
            _displayedPatientModel.transform.localScale = Vector3.one;

            _displayedPatientModel.RestoreOriginalModel();

            ObjectPool.ReturnToPool(_displayedPatientModel);
            _displayedPatientModel = null;
        }

        public void OnDestroy()
        {
            Dispose();
        }

        public virtual void RefreshData()
        {
        }
    }
}
