/*
 * Shows a countdown in hours and minutes to the nearest train and fades the panel in or out. On
 * every game minute, SetTime asks the train controller for the next arrival on indices 0 and 1,
 * picks the one not already past, and writes the difference from the current date into a fixed
 * five-character buffer. Whether that countdown is shown sets toggleState, which Update turns into
 * a gradual alpha change, deactivating the canvas object once fully hidden. The panel also stops
 * blocking raycasts while the selection HUD is on, and an optional button moves the camera to the
 * train station.
 */
using System.Text;
using Base;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDTrain : MonoBehaviour
    {
        [SerializeField] private RectTransform timerRect;
        [SerializeField] private TMP_Text hour;
        [SerializeField] private CanvasGroup canvas;
        [SerializeField] private bool hideOnAwake;
        [Tooltip("Time in minutes it takes for a train to arrive at the station when spawned on map")]
        [SerializeField] private int additionalTimeToArrive;
        [SerializeField] private Button focusTrainButton;

        private StringBuilder builder;
        private bool toggleState;
        private int rawArrivalTime;

        #region MonoBehaviour
        private void Awake()
        {
            Events.Gameplay.Time.OnMinutePass += OnMinutePassed;
            Base.Events.Generic.OnLanguageChanged += RefreshTimer;
            // The buffer keeps the HH:MM layout. Later writes replace digits in place, and index 2
            // stays the colon.
            builder = new StringBuilder(5);
            builder.Append("00:00");
            ApplyText();

            if (hideOnAwake)
            {
                canvas.alpha = 0.0f;
                canvas.gameObject.SetActive(false);
            }
            
            if (focusTrainButton)
                focusTrainButton.onClick.AddListener(HandleFocusTrain);

            Events.UI.Other.OnSelectionHUDToggle += ChangeRaycast;
        }
        private void OnDestroy()
        {
            Events.Gameplay.Time.OnMinutePass -= OnMinutePassed;
            Events.UI.Other.OnSelectionHUDToggle -= ChangeRaycast;
            Base.Events.Generic.OnLanguageChanged -= RefreshTimer;
        }
        private void RefreshTimer()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(timerRect);
        }
        private void ChangeRaycast(bool isActive)
        {
            // While the selection HUD is active, clicks pass through this panel.
            if (isActive) canvas.blocksRaycasts = false;
            else canvas.blocksRaycasts = true;
        }

        #endregion

        private void ResetTime()
        {
            // Zeros the four digit positions and skips index 2, the colon.
            for (var i = 0; i < 5; i++)
            {
                if (i == 2)
                    continue;

                builder[i] = '0';
            }

            ApplyText();
        }

        private void SetTime()
        {
            if (TrainController.Instance == null)
            {
                return;
            }
            int arrivalTimeL = TrainController.Instance.FindNextTrainTime(0, false);
            int arrivalTimeR = TrainController.Instance.FindNextTrainTime(1, false);
            
            int arrivalTime = Mathf.Min(arrivalTimeL, arrivalTimeR);
            int currentTime = DayTimeController.FullDate;

            // Min alone could pick a time already past, so if one side is earlier than now the
            // other is used. Example: now 600, L 590 and R 700 give 700, which shows 1 hour 40
            // minutes.
            if (arrivalTimeL < currentTime) arrivalTime = arrivalTimeR;
            else if (arrivalTimeR < currentTime) arrivalTime = arrivalTimeL;

            int timetoArrive = arrivalTime - currentTime;
            int hours = timetoArrive / 60;
            // A negative difference gives a negative remainder, which Clamp raises to 0; that case
            // is hidden below anyway.
            int minutes = Mathf.Clamp(timetoArrive % 60, 0, 59);
            

            // The hour field has two digits, so 100 hours or more, or an arrival already past,
            // hides the panel.
            bool showHUDInfo = hours < 100 && timetoArrive >= 0;
           
            if (showHUDInfo != toggleState)
            {
                toggleState = showHUDInfo;
            }

            if (showHUDInfo)
            {
                // Hours fill indices 0 to 1 and minutes 3 to 4, leaving the colon at 2.
                builder.FillIntToStringBuilder(hours, 0, 1, false, '0');
                builder.FillIntToStringBuilder(minutes, 3, 4, false, '0');
                ApplyText();
            }
        }

        private void ApplyText()
        {
            hour.SetText(builder);
        }

        private void OnMinutePassed(int hour, int minute)
        {
            TickTimer();
        }

        private void Update()
        {
            TickToggleState();
        }

        private void TickToggleState()
        {
            float targetAlpha = toggleState ? 1.0f : 0.0f;
            float currentAlpha = canvas.alpha;
            if (Mathf.Approximately(targetAlpha, currentAlpha))
            {
                // At alpha 0 the canvas object is deactivated; the branch below reactivates it as
                // soon as the target is 1 again.
                if (!toggleState && canvas.gameObject.activeSelf)
                    canvas.gameObject.SetActive(false);
                return;
            }

            if (canvas.gameObject.activeSelf == false)
            {
                canvas.gameObject.SetActive(true);
            }

            // Alpha moves by 3 * scaled delta per frame, so a full fade takes about a third of a
            // second and stalls when the time scale is 0.
            currentAlpha = Mathf.MoveTowards(currentAlpha, targetAlpha, Time.deltaTime * 3.0f);
            canvas.alpha = currentAlpha;
        }

        private void TickTimer()
        {
            SetTime();
        }

        private void HandleFocusTrain()
        {
            // Nothing happens when the player has no train_station building.
            var buildingActor = PlayersManager.GetPlayerAgent<PlayerHuman>()
                .Actors.FindBuilding("train_station");
            if (buildingActor)
            {
                RTSCamera.TeleportTo(buildingActor.transform.position);
            }
        }
    }
}
