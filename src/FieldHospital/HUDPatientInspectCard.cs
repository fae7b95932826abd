/*
 * Patient inspection card. QueuePatient fills the card details, the document number, the arrival
 * date, an optional VIP block and a history list built from pooled elements. It then resets the
 * scrollbar and rebuilds the layout. While a gamepad is in use, Update eases the scrollbar toward
 * a target worked out from scrollDir, which SetScrollDir sets. History elements go back to the
 * pool before each refill and on destroy.
 */
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace FieldHospital
{
    public class HUDPatientInspectCard : MonoBehaviour
    {
        [SerializeField] private RectTransform scrollView = null;
        [SerializeField] private Transform historyPlace = null;
        [SerializeField] private GameObject vipCard = null;
        [SerializeField] private TMP_Text vipInfo = null;
        [SerializeField] private TMP_Text documentNumber = null;
        [SerializeField] private TMP_Text arriveDate = null;
        [SerializeField] private Scrollbar scrollBar = null;
        [SerializeField] private RectTransform informationParent = null;
        [SerializeField] private PatientInspect.DescriptionField[] description = null;
        [SerializeField] private float historySizeRegular = 0;
        [SerializeField] private float historySizeLong = 0;
        [SerializeField] private AdmissionPatientCard.CardDetails patientCard = null;
     
        private List<HistoryElement> historyElements;
        private StringBuilder numberBuilder;

        private float currentScrollValue;
        private float scrollDir;

        private const string HISTORY_ELEMENT = "HUD_HistoryElement2D";
 
        private void Awake()
        {
            historyElements = new List<HistoryElement>();
        }

        private void Update()
        {
            if (PlayerAgentBase.GamepadInUse)
            {
                // The target value is updated from scrollDir, and the scrollbar eases toward it by
                // a factor of 8 times the unscaled delta each frame, so the motion continues when
                // game time is paused.
                PatientInspect.CheckInformationScroll(ref currentScrollValue, scrollDir, scrollBar);
                if (currentScrollValue != scrollBar.value)
                {
                    scrollBar.value = Mathf.Lerp(scrollBar.value, currentScrollValue, 8f * Time.unscaledDeltaTime); 
                }
            }
        }

        public void QueuePatient(ActorHuman patient)
        {
            ShowDetails(patient);
        }

        private void ShowDetails(ActorHuman patient)
        {
            patientCard.SetData(patient, true, true, true);

            ClearHistory();
            float numberFloat = patient.GetParam("patient_file_number");
            string str = GameData.Lang["HUD_number"];
            // The file number is stored as a float and put in place of "%v". For example, 42 is
            // written as "42".
            str = str.Replace("%v", numberFloat.ToString());

            documentNumber.text = str;
            RealTimeUtility.FillSimpleDateElaborate(arriveDate, (int)patient.GetParam("arrive_to_ccs_date"));

            // VIP patients get the VIP block and the historySizeRegular height. Other patients get
            // a fixed height of 150.
            if (patient.GetParam("vip") > 0)
            {
                vipCard.SetActive(true);
                vipInfo.SetText(patient.Description);
                scrollView.sizeDelta = new Vector2(scrollView.sizeDelta.x, historySizeRegular);
            }
            else
            {
                vipCard.SetActive(false);
                scrollView.sizeDelta = new Vector2(scrollView.sizeDelta.x, 150);
            }

            foreach (Actor.HistoryEntry historyEntry in patient.History as List<Actor.HistoryEntry>)
            {
                HistoryElement historyElement = ObjectPool.GetFromPool(HISTORY_ELEMENT).GetComponent<HistoryElement>();
                historyElement.transform.SetParent(historyPlace);
                // Scale and position are reset after the element is reparented under the history
                // container.
                historyElement.transform.localScale = new Vector3(1, 1, 1);
                historyElement.transform.rotation = new Quaternion(0, 0, 0, 0);
                historyElement.transform.localPosition = new Vector3(0, 0, 0);
                historyElement.AssingData(historyEntry);
                historyElements.Add(historyElement);
            }
            
            // Set to 1 for each new patient so the previous patient's scroll position does not
            // carry over.
            scrollBar.value = 1;

            PatientInspect.SetDescription(description, patient);
            
            // informationParent is optional, and the layout is rebuilt only when it is assigned.
            if (informationParent)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(informationParent);
            }
        }

        private void ClearHistory()
        {
            foreach (HistoryElement historyElement in historyElements)
                ObjectPool.ReturnToPool(historyElement);
            historyElements.Clear();
        }

        public void SetScrollDir(float dir)
        {
            scrollDir = dir;
        }

        private void OnDestroy()
        {
            ClearHistory();
        }
    }
}
