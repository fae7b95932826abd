/*
 * A pooled quest-objective row showing the localised objective name, a coloured "(progress/max)"
 * counter when the maximum isn't 1, and complete or failed markers. AssignObjective reads the
 * trigger, builds the text and subscribes to that trigger's progress event and to language
 * changes. Dispose, which OnDestroy also calls, removes both subscriptions. The counter lives in a
 * preformatted StringBuilder whose digit slots UpdateQuestCounter overwrites in place, and the
 * name is rebuilt from the lockit string plus that counter on each update.
 */
using Base;
using Base.Events;
using System.Text;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace FieldHospital
{
    public class HUDQuestObjective : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private TextFormattable objectiveNameText = null;
        [SerializeField] private GameObject objectiveCompleteObject = null;
        [SerializeField] private GameObject objectiveFailedObject = null;

        /// <summary>
        /// Truncated from trigger.ProgressMax; a value of 1 marks a single-step objective that
        /// shows no counter.
        /// </summary>
        private int _maxObjectiveValue;
        private StringBuilder _nameBuilder;
        private float _objectiveValue;
        private GameEventTrigger _trigger;
        private StringBuilder _valueBuilder;

        private const string ObjectiveValueColor = "FFC578";

        public GameEventTrigger Trigger => _trigger;

        /// <summary>
        /// Value over max, clamped; 3 of 5 gives 0.6, and anything past the maximum gives 1.
        /// </summary>
        public float Progress => Mathf.Clamp01(_objectiveValue / _maxObjectiveValue);

        private void Awake()
        {
            _nameBuilder = new StringBuilder(25);
            _valueBuilder = new StringBuilder(20);

            // The template fixes the counter's offsets: the text before "(" is 16 characters, so
            // the first digit sits at index 17 and the last character at index 26, matching the
            // constants in UpdateQuestCounter.
            _valueBuilder.Append(" <color=#FFC578>(9999/9999)");
        }

        #region Poolable

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        #endregion

        public void AssignObjective(GameEventTrigger trigger)
        {
            _nameBuilder.Clear();
            _nameBuilder.Append(GameData.Lang[trigger.LOCKITKey]);

            _objectiveValue = trigger.Progress;
            _maxObjectiveValue = (int)trigger.ProgressMax;
            // The counter is only filled and appended for multi-step objectives.
            if (_maxObjectiveValue != 1)
            {
                UpdateQuestCounter();
                _nameBuilder.Append(_valueBuilder);
            }

            objectiveNameText.SetText(_nameBuilder.ToString());
            objectiveCompleteObject.SetActive(false);
            objectiveFailedObject.SetActive(false);

            _trigger = trigger;
            UpdateProgress(trigger);

            // Subscribes per trigger, so Dispose must be called with the same _trigger before a
            // pooled row is reused for another objective.
            Events.Gameplay.Quest.OnProgress.Subscribe(trigger, UpdateProgress);
            Generic.OnLanguageChanged.Subscribe(LanguageRefresh);
        }

        private void OnDestroy()
        {
            Dispose();
        }

        private void UpdateQuestCounter()
        {
            // Slot positions follow the digit counts. For value 12 and max 50, the first number
            // fills 17 to 18, the "/" goes to 19, the second number starts at 20 and the ")" goes
            // to 22.
            const int BeginCounterAt = 17;
            const int numberFirstStart = BeginCounterAt;

            int numberFirstEnd = BeginCounterAt;
            int divider = BeginCounterAt + 1;
            int numberSecondStart = BeginCounterAt + 2;

            const int numberSecondEnd = 26;

            if (_objectiveValue >= 10 && _objectiveValue < 100)
            {
                numberFirstEnd = BeginCounterAt + 1;
                divider = BeginCounterAt + 2;
                numberSecondStart = BeginCounterAt + 3;
            }
            else if (_objectiveValue >= 100 && _objectiveValue < 1000)
            {
                numberFirstEnd = BeginCounterAt + 2;
                divider = BeginCounterAt + 3;
                numberSecondStart = BeginCounterAt + 4;
            }
            else if(_objectiveValue >= 1000)
            {
                numberFirstEnd = BeginCounterAt + 2;
                divider = BeginCounterAt + 4;
                numberSecondStart = BeginCounterAt + 5;
            }

            int parenthesisEnd = numberSecondStart + 1;
            if(_maxObjectiveValue >= 10 && _maxObjectiveValue < 100)
            {
                parenthesisEnd = numberSecondStart + 2;
            }
            else if (_maxObjectiveValue >= 100 && _maxObjectiveValue < 1000)
            {
                parenthesisEnd = numberSecondStart + 3;
            }
            else if (_maxObjectiveValue >= 1000) {
                parenthesisEnd = numberSecondStart + 4;
            }
            TextUtility.FillIntToStringBuilder(_valueBuilder, (int)_objectiveValue, numberFirstStart, numberFirstEnd);
            TextUtility.FillIntToStringBuilder(_valueBuilder, _maxObjectiveValue, numberSecondStart, numberSecondEnd, true);

            // The separator and closing parenthesis are written after both fills, so they
            // overwrite whatever the fills left at those indexes.
            _valueBuilder[divider] = '/';

            _valueBuilder[parenthesisEnd] = ')';
        }

        private void LanguageRefresh()
        {
            if (_trigger == null)
            {
                return;
            }
            UpdateProgress(_trigger);
        }

        public void UpdateProgress(GameEventTrigger trigger)
        {
            _objectiveValue = trigger.Progress;
            // A negative progress skips the counter refresh, reuses the builder's previous digits
            // and leaves the markers untouched.
            if (_objectiveValue < 0f)
            {
                _nameBuilder.Clear();
                _nameBuilder.Append(GameData.Lang[trigger.LOCKITKey]);
                if (_maxObjectiveValue != 1)
                {
                    _nameBuilder.Append(_valueBuilder);
                }
                objectiveNameText.SetText(_nameBuilder.ToString());
                return;
            }

            UpdateQuestCounter();

            if (trigger.CountOverCap)
            {
                _nameBuilder.Clear();
                _nameBuilder.Append(GameData.Lang[trigger.LOCKITKey]);
                if (_maxObjectiveValue != 1)
                {
                    _nameBuilder.Append(_valueBuilder);
                }
                objectiveNameText.SetText(_nameBuilder.ToString());
            }
            else
            {
                _nameBuilder.Clear();
                _nameBuilder.Append(GameData.Lang[trigger.LOCKITKey]);
                if (_maxObjectiveValue != 1)
                {
                    _nameBuilder.Append(_valueBuilder);
                }
                objectiveNameText.SetText(_nameBuilder.ToString());
               
            }

            // Either marker may be unassigned on the prefab; in that case only the text is
            // updated.
            if (objectiveCompleteObject == null || objectiveFailedObject == null)
            {
                return;
            }

            // Completion shows the tick and hides the failed marker; otherwise only the tick is
            // hidden, and the failed marker keeps its current state.
            if (trigger.IsComplete)
            {
                objectiveCompleteObject.SetActive(true);
                objectiveFailedObject.SetActive(false);
            }
            else
            {
                objectiveCompleteObject.SetActive(false);
            }
        }

        public void Dispose()
        {
            if (_trigger != null)
            {
                Events.Gameplay.Quest.OnProgress.Unsubscribe(_trigger, UpdateProgress);
            }
            // Runs even when no trigger was assigned, since the language subscription is
            // independent of it.
            Generic.OnLanguageChanged.Unsubscribe(LanguageRefresh);
        }
    }
}
