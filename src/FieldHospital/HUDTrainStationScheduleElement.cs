/*
 * One pooled row of the train station schedule, describing a single train arrival. Localized
 * templates with a "%v" marker are copied into builders and rebuilt only when the game language
 * differs from the one last used, either on a language event or at each FillData. FillData resets
 * the row and writes the date, number and name. AddData then folds the arrival's effect into
 * per-key totals and picks the cargo, mixed or personnel label, and it can be called again to
 * merge further effects into the same row.
 */
using System.Collections.Generic;
using System.Text;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Base;

namespace FieldHospital
{
    public class HUDTrainStationScheduleElement : MonoBehaviour, IAutoPoolable
    {

        [SerializeField]
        TMP_Text arrivalDate;
        [SerializeField]
        TMP_Text trainNumber;
        [SerializeField]
        TMP_Text trainName;
        [SerializeField]
        TMP_Text trainType;

        StringBuilder _delayBuilder;
        StringBuilder _aheadOfScheduleBuilder;
        StringBuilder _trainNumberBuilder;
        StringBuilder _woundedNumberBuilder;

        int _delayMarker;
        int _aheadOfScheduleMarker;
        int _trainNumberMarker;
        int _woundedNumberMarker;

        string _lastLanguage;

        bool _hasResources;
        bool _hasPersonel;

        /// <summary>
        /// Amounts per content key since the last FillData; wounded arrivals are summed under the
        /// "wounded" key.
        /// </summary>
        Dictionary<string, int> _contents = new Dictionary<string, int>();

        /// <summary>
        /// Arrival time of the train this row last showed, set in FillData.
        /// </summary>
        public int Time { private set; get; }

        private void OnEnable()
        {
            Base.Events.Generic.OnLanguageChanged += RefreshScheduleBuilders;
        }

        private void OnDisable()
        {
            Base.Events.Generic.OnLanguageChanged -= RefreshScheduleBuilders;
        }

        void RefreshScheduleBuilders()
        {
            // Skips the rebuild when the language is unchanged, so FillData can call this on every
            // fill at little cost.
            if (_lastLanguage == GameData.CurrentLanguage)
                return;
            _lastLanguage = GameData.CurrentLanguage;
            var delayText = GameData.Lang["HUD_SimpleScheduleDelay"];
            var aheadText = GameData.Lang["HUD_SimpleScheduleAhead"];
            var trainNumberText = GameData.Lang["TrainName_number"];
            var woundedText = GameData.Lang["HUD_TrainStation_WoundedToArrive"];

            _delayMarker = delayText.IndexOf("%v");
            _aheadOfScheduleMarker = aheadText.IndexOf("%v");
            _trainNumberMarker = trainNumberText.IndexOf("%v");
            _woundedNumberMarker = woundedText.IndexOf("%v");

            _delayBuilder = new StringBuilder(delayText, delayText.Length);
            _aheadOfScheduleBuilder = new StringBuilder(aheadText, aheadText.Length);
            _trainNumberBuilder = new StringBuilder(trainNumberText, trainNumberText.Length);
            _woundedNumberBuilder = new StringBuilder(woundedText, woundedText.Length);
        }

        public void FillData(int index, TrainController.TrainArrivalEvent e)
        {
            // Makes sure the builders exist before use, even if no language event has fired since
            // the row was enabled.
            RefreshScheduleBuilders();

            Base.RealTimeUtility.FillDateElaborate(arrivalDate, e.ArrivalTime);
            Time = e.ArrivalTime;
            trainName.SetText("ChooChoo Mc TrainFace");
            // Flags and totals are reset because pooled rows are reused for other trains.
            _hasResources = false;
            _hasPersonel = false;
            _contents.Clear();

            // The number and name are derived from the event's time value through TrainController.
            int num = TrainController.GetRandomTrainNumber(e.time);
            var name = TrainController.GetRandomTrainName(e.time);

            TextUtility.FillIntToStringBuilder(_trainNumberBuilder, num, _trainNumberMarker, _trainNumberMarker + 3);
            trainNumber.SetText(_trainNumberBuilder);
            trainName.SetText(name);


            // A cancelled arrival adds no contents, so this call does not write the type label.
            if (!e.cancelled)
            {
                AddData(e);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(this.transform as RectTransform);
        }

        public void AddData(TrainController.TrainArrivalEvent e)
        {
            var effect = e.effect;
            switch (effect.type)
            {
                case TrainController.TrainArrivalEvent.Type.Resources:
                    _hasResources = true;
                    // A missing key reads as 0, so the first effect for a key starts its total.
                    // Example: two Resources effects of 3 and 2 for the same key leave 5.
                    _contents.TryGetValue(effect.strArgs, out var value);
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
                    // Wounded count as personnel for the label, and their running total is written
                    // into the wounded template at its marker.
                    _hasPersonel = true;
                    _contents.TryGetValue("wounded", out value);
                    value += effect.intArgs;
                    _contents["wounded"] = value;
                    TextUtility.FillIntToStringBuilder(_woundedNumberBuilder, value, _woundedNumberMarker, _woundedNumberMarker + 1);
                    break;
                default:
                    break;
            }
            // Personnel is the default label and is also used when no flag is set; resources alone
            // give cargo, and resources with personnel give mixed.
            string type = "HUD_TrainStation_TrainType_Personel";

            if (_hasResources && !_hasPersonel)
            {
                type = "HUD_TrainStation_TrainType_Cargo";
            }
            else if (_hasResources && _hasPersonel)
            {
                type = "HUD_TrainStation_TrainType_Mixed";
            }

            trainType.SetText(GameData.Lang[type]);
            LayoutRebuilder.ForceRebuildLayoutImmediate(this.transform as RectTransform);
        }

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }
    }
}
