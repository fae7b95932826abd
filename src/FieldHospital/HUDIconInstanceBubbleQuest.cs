/*
 * HUD icon for a bubble quest. It can be pinned to the screen edge when off-screen, tints an extra
 * marker with the parent's colour, and shows a countdown read each frame from the
 * BubbleQuestHandle parent.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDIconInstanceBubbleQuest : HUDIconInstance
    {
        [SerializeField]
        private Image markerIcon;

        [SerializeField]
        private TMP_Text clock;

        [SerializeField]
        private GameObject timerPanel;

        private float timer;

        private float minutes;

        private int hours;

        private StringBuilder _builder = new StringBuilder("99:99", 5);

        private Color originalColor;

        [SerializeField]
        private BubbleQuestRenderer bubbleQuestRenderer;

        protected override bool AllowToOffScreen => true;

        /// <summary>
        /// Color.clear marks "not yet captured", so the clock's designed colour is stored only once
        /// across pooled reuse.
        /// </summary>
        private void Awake()
        {
            if (originalColor == Color.clear)
            {
                originalColor = clock.color;
            }
        }

        public BubbleQuestHandle Bubble => Parent as BubbleQuestHandle;

        /// <summary>
        /// The timer panel is shown only for quests with a positive timer. The clock colour is
        /// restored because UpdateClock may have turned it red during an earlier use.
        /// </summary>
        public override void Initialize(HUDIcons manager, IHUDIcon parent)
        {
            base.Initialize(manager, parent);
            timer = Bubble.timer;
            if (timer > 0f)
            {
                hours = (int)timer / 60;
                minutes = timer - (float)(hours * 60);
                timerPanel.SetActive(true);
            }
            else
            {
                timerPanel.SetActive(false);
            }
            if (originalColor != Color.clear)
            {
                clock.color = originalColor;
            }
            bubbleQuestRenderer.pivot = parent.IconPosition;
        }

        public override void Refresh()
        {
            base.Refresh();
            markerIcon.color = Parent.IconTint;
        }

        /// <summary>
        /// The timer value is split into whole sixties and remainder: 95.7 gives hour 1 and minutes
        /// 35.
        /// </summary>
        private void Update()
        {
            if (Bubble.timer > 0f)
            {
                UpdateClock((int)(Bubble.timer / 60f), (int)Bubble.timer % 60);
            }
        }

        /// <summary>
        /// The red colour stays once set. The two fills target positions 0–1 and 3–4 of the
        /// five-character "99:99" buffer, leaving the colon at index 2 in place.
        /// </summary>
        private void UpdateClock(int hour, int minutes)
        {
            if (hour == 0 && minutes <= 30)
            {
                clock.color = Color.red;
            }
            if (hour == 0 && minutes == 0)
            {
                clock.SetText("Time out");
                return;
            }
            TextUtility.FillIntToStringBuilder(_builder, hour, 0, 1, false, '0');
            TextUtility.FillIntToStringBuilder(_builder, minutes, 3, 4, false, '0');
            clock.SetText(_builder);
        }
    }
}
