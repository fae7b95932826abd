/*
 * One row of the train station schedule, covering every arrival event at a single time. FillData
 * resets the row, writes the number, date, train number, name and any delay or cancellation text,
 * then folds in the event's effect through AddData. The schedule view calls AddData again for
 * further events at the same Time. Counts accumulate in _contents per key, and two flags record
 * whether resources or personnel arrive to choose the train type. Localized template builders are
 * rebuilt whenever the language differs from the one they were built for.
 */
using Base;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDTrainStationScheduleEntry : HUDScrollElement
    {
        [SerializeField] private TMP_Text number;
        [SerializeField] private TMP_Text arrivalDate;
        [SerializeField] private TMP_Text trainNumber;
        [SerializeField] private TMP_Text trainName;
        [SerializeField] private TMP_Text trainType;
        [SerializeField] private TMP_Text additionalInfo;
        [SerializeField] private TMP_Text expandedAdditionalInfo;
        [SerializeField] private GameObject expandedParent;
        /// <summary>
        /// Row heights used by ToggleExpand for the collapsed and expanded states.
        /// </summary>
        [SerializeField] private int normalSize;
        [SerializeField] private int expandedSize;
        [SerializeField] private CargoItem[] items;
        [SerializeField] private Color nonUsedItem;

        /// <summary>
        /// Preallocated builders of one to four characters for cargo count text.
        /// </summary>
        private readonly StringBuilder _numberBuilderSmall = new StringBuilder("9", 1);
        private readonly StringBuilder _numberBuilder = new StringBuilder("99", 2);
        private readonly StringBuilder _numberBuilderMed = new StringBuilder("999", 3);
        private readonly StringBuilder _numberBuilderBig = new StringBuilder("9999", 4);

        private StringBuilder _delayBuilder;
        private StringBuilder _aheadOfScheduleBuilder;
        private StringBuilder _trainNumberBuilder;
        /// <summary>
        /// Position of "%v" in each template, where the number is written.
        /// </summary>
        private int _delayMarker;
        private int _aheadOfScheduleMarker;
        private int _trainNumberMarker;
        /// <summary>
        /// Language the templates were built for, compared in RefreshScheduleBuilders.
        /// </summary>
        private string _lastLanguage;
        private bool _hasResources;
        private bool _hasPersonel;

        /// <summary>
        /// Arrival time written by FillData; the schedule view matches on it to merge events into
        /// this row.
        /// </summary>
        public int Time { get; private set; }

        // A bit tricky to have StringBuilders etc., really a garbage influx, 
        // but we need to cache it as the language in builders can change.
        private void OnEnable()
        {
            Base.Events.Generic.OnLanguageChanged += RefreshScheduleBuilders;
        }

        private void OnDisable()
        {
            Base.Events.Generic.OnLanguageChanged -= RefreshScheduleBuilders;
            // Collapsing on disable returns the row to normal height before it is reused.
            ToggleExpand(false);
        }

        private void RefreshScheduleBuilders()
        {
            // Skips the rebuild when the language is unchanged, so the call from every FillData
            // only does work the first time.
            if (_lastLanguage == GameData.CurrentLanguage)
                return;

            _lastLanguage = GameData.CurrentLanguage;

            string delayText = GameData.Lang["HUD_TrainStation_ScheduleDelay"];
            string aheadText = GameData.Lang["HUD_TrainStation_ScheduleAhead"];
            string trainNumberText = GameData.Lang["TrainName_number"];
            string typeText = GameData.Lang["HUD_TrainStation_WoundedToArrive"];

            // IndexOf gives -1 for a template that has no marker.
            _delayMarker = delayText.IndexOf("%v");
            _aheadOfScheduleMarker = aheadText.IndexOf("%v");
            _trainNumberMarker = trainNumberText.IndexOf("%v");

            _delayBuilder = new StringBuilder(delayText, delayText.Length);
            _aheadOfScheduleBuilder = new StringBuilder(aheadText, aheadText.Length);
            _trainNumberBuilder = new StringBuilder(trainNumberText, trainNumberText.Length);
        }

        public override void Deselect()
        {
            ToggleExpand(false);
        }

        public override void OnAction(string id)
        {
        }

        public override void OnSelect(bool withMouse)
        {
            base.OnSelect(withMouse);
            ToggleExpand(true);
        }

        private void ToggleExpand(bool state)
        {
            expandedParent.SetActive(state);

            RectTransform parentRect = transform as RectTransform;
            // Only the height changes; the width is kept.
            parentRect.sizeDelta = new Vector2(parentRect.sizeDelta.x, state ? expandedSize : normalSize);
        }

        public void FillData(int index, TrainController.TrainArrivalEvent e)
        {
            // Makes sure the templates exist before first use, even if no language change event
            // has fired.
            RefreshScheduleBuilders();

            TextUtility.FillIntToStringBuilder(_numberBuilder, index);
            number.SetText(_numberBuilder);

            RealTimeUtility.FillDateElaborate(arrivalDate, e.ArrivalTime);
            Time = e.ArrivalTime;

            this.trainName.SetText("ChooChoo Mc TrainFace");

            // Flags, totals and cargo slots are reset because a pooled row may still hold a
            // previous train's data.
            _hasResources = false;
            _hasPersonel = false;
            _contents.Clear();

            foreach (CargoItem item in items)
            {
                item.icon.color = nonUsedItem;
                item.count.SetText("");
                item.additionalIcon.gameObject.SetActive(false);
                item.additionalCount.SetText("");
            }

            // Seeded by the arrival time, so no matter when game is loaded 
            // trains keep the same randomly generated names
            int trainNumber = TrainController.GetRandomTrainNumber(e.ArrivalTime);
            string trainName = TrainController.GetRandomTrainName(e.ArrivalTime);

            // Writes the train number into the template at its marker, passing marker and marker +
            // 3 as the span.
            TextUtility.FillIntToStringBuilder(_trainNumberBuilder, trainNumber, _trainNumberMarker, _trainNumberMarker + 3);

            this.trainNumber.SetText(_trainNumberBuilder);
            this.trainName.SetText(trainName);

            expandedAdditionalInfo.SetText("");

            if (e.cancelled)
            {
                // A cancelled train shows only the cancellation text, and AddData is not called,
                // so its cargo stays greyed out.
                additionalInfo.SetText(GameData.Lang["HUD_TrainStation_ScheduleCancelled"]);
            }
            else if (e.delay != 0)
            {
                // A positive delay uses the delay template and a negative one the ahead template,
                // both with the absolute value: a delay of -15 writes 15 into the ahead text.
                StringBuilder delayBuilder = e.delay > 0 ? _delayBuilder : _aheadOfScheduleBuilder;
                int marker = e.delay > 0 ? _delayMarker : _aheadOfScheduleMarker;

                TextUtility.FillIntToStringBuilder(delayBuilder, Mathf.Abs(e.delay), marker, marker + 2);
                additionalInfo.SetText(delayBuilder);

                AddData(e);
            }
            else
            {
                additionalInfo.SetText("");
                AddData(e);
            }

            // The info text length changed, so its parent layout is rebuilt now.
            LayoutRebuilder.ForceRebuildLayoutImmediate(additionalInfo.transform.parent as RectTransform);
        }

        public void AddData(TrainController.TrainArrivalEvent e)
        {
            var effect = e.effect;

            // Sums amounts per key, so two events at one time each bringing 3 of one resource show
            // 6. Wounded are counted under a single "wounded" key and mark the train as carrying
            // personnel.
            switch (effect.type)
            {
                case TrainController.TrainArrivalEvent.Type.Resources:
                    _hasResources = true;
                    _contents.TryGetValue(effect.strArgs, out int value);
                    value += effect.intArgs;
                    _contents[effect.strArgs] = value;
                    break;
                case TrainController.TrainArrivalEvent.Type.Personel:
                    _hasPersonel = true;
                    _contents.TryGetValue(effect.strArgs, out value);
                    value += effect.intArgs;
                    _contents[effect.strArgs] = value;
                    break;
                case TrainController.TrainArrivalEvent.Type.Wounded:
                    _hasPersonel = true;
                    _contents.TryGetValue("wounded", out value);
                    value += effect.intArgs;
                    _contents["wounded"] = value;
                    break;
            }

            // Update the train type
            string typeText = "HUD_TrainStation_TrainType_Personel";

            // The type stays personnel unless resources arrive: resources alone give cargo, and
            // resources with personnel give mixed.
            if (_hasResources && !_hasPersonel)
                typeText = "HUD_TrainStation_TrainType_Cargo";
            else if (_hasResources && _hasPersonel)
                typeText = "HUD_TrainStation_TrainType_Mixed";

            trainType.SetText(GameData.Lang[typeText]);

            // Find and update the cargo item
            int index;

            // Injury ids map to the shared wounded slot, and any other id to the slot with the
            // same id; with no match nothing below is shown.
            if (GameData.Injuries.HasKey(effect.strArgs))
                index = FindCargoItem("wounded");
            else
                index = FindCargoItem(effect.strArgs);

            if (index != -1)
            {
                items[index].icon.color = Color.white;

                int amount;

                if (items[index].id == "wounded")
                    amount = _contents["wounded"];
                else
                    amount = _contents[effect.strArgs];

                int digits = MathUtility.CountDigits(amount);

                // The builder is chosen by the amount's digit count; four or more digits share the
                // four-character builder.
                StringBuilder builder = digits switch
                {
                    1 => _numberBuilderSmall,
                    2 => _numberBuilderMed,
                    3 => _numberBuilderBig,
                    _ => _numberBuilderBig
                };

                TextUtility.FillIntToStringBuilder(builder, amount);

                items[index].count.SetText(builder);

                // For a positive amount the same number also appears beside the additional icon,
                // whose layout is rebuilt at once.
                if (amount > 0)
                {
                    items[index].additionalCount.SetText(builder);
                    items[index].additionalIcon.gameObject.SetActive(true);

                    LayoutRebuilder.ForceRebuildLayoutImmediate(items[index].additionalIcon.rectTransform.parent as RectTransform);
                }
            }
        }

        private int FindCargoItem(string key)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].id == key)
                    return i;
            }

            // -1 means no slot has that id.
            return -1;
        }

        [System.Serializable]
        public struct CargoItem
        {
            public string id;
            public Image icon;
            public Image additionalIcon;
            public TMP_Text count;
            public TMP_Text additionalCount;
        }

        /// <summary>
        /// Running totals per cargo key for this row, cleared in FillData.
        /// </summary>
        private Dictionary<string, int> _contents = new Dictionary<string, int>();

    }
}
