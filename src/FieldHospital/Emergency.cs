/*
 * Models one emergency event that can interrupt an operation. It turns a row of the emergencies
 * table into up to four player choices, shows them through the choice-prompt events, and hands the
 * picked index back to the running operation. Execute stores the operation, sends each choice with
 * a lock reason when one applies, and subscribes OnOption. OnOption reacts only to prompts marked
 * with the head doctor's short name; it calls ExecuteEmergency, and then Dispose unsubscribes and
 * drops the operation. The other getters take a zero-based choice index and read that choice's
 * key/value outcomes to report numbers or build colored, localized UI text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Base;
using static Base.GameData;
using static Base.Events.Generic;
using Base.GenericEvents;
using Base.Utility;
using System.Text;

namespace FieldHospital
{
    public class Emergency : ICommunicateChoiceCallback
    {
        /// <summary>
        /// Filled once in the constructor, in column order choice1..choice4, so list index 0 is the
        /// row's choice1.
        /// </summary>
        private List<Choice> _choices = new List<Choice>();
        /// <summary>
        /// Set by Execute and cleared by Dispose. Header, DoctorId, PatientId, Image and
        /// GetTimeDescriptor all read it, so they only work between those two calls.
        /// </summary>
        private AIBehaviourOperate _operation;

        public EmergencyType Type { get; }

        public bool IsPositive => Type == EmergencyType.Positive;

        public string ID { get; private set; }
        public string Header => _operation.HeadDoctor.ToStringShort();
        public int DoctorId => _operation.HeadDoctor.Index;
        public int PatientId => _operation.Patient.Index;
        public string Body => Data.event_desc;
        public Sprite Image => _operation.HeadDoctor.Face;
        /// <summary>
        /// Decision time comes from the shared game settings, not from this emergency's row.
        /// </summary>
        public int Timer => GameData.Etc.operation_event.decision_time_int;

        /// <summary>
        /// Looked up from the table by ID on every access rather than cached.
        /// </summary>
        private DataRow_Emergencies Data => GameData.Emergencies[ID];

        private const string Tick = "<#Events_Tick>";
        private const string Cross = "<#Events_Cross>";
        private const string IndentStart = "<indent=10%>";
        private const string IndentEnd = "</indent>";

        /// <summary>
        /// Reused by GetTimeDescriptor to assemble time text, so that method is not reentrant.
        /// </summary>
        private StringBuilder builderTime = new StringBuilder();

        public Emergency(string ID, EmergencyType type)
        {
            this.ID = ID;
            Type = type;

            // Choices end at the first empty description. If choice2_desc is empty, only choice1
            // is kept even when choice3 is filled.
            for (int choiceId = 1; choiceId <= 4; ++choiceId)
            {
                var desc = $"choice{choiceId}_desc";
                if (string.IsNullOrEmpty(Data[desc]))
                    break;

                _choices.Add(new Choice(Data, choiceId));
            }
        }


        public void Dispose()
        {
            ChoicePrompt.OnOption -= OnOption;
            _operation = null;
        }

        /// <summary>
        /// The factory hands out shared instances, so each Execute rebinds this object to a new
        /// operation.
        /// </summary>
        public void Execute(AIBehaviourOperate operation)
        {
            _operation = operation;

            Events.UI.CustomChoicePrompt.OnEmergencyOpen.Invoke(this, true, true);

            bool isFirst = true;

            foreach (Choice choice in _choices)
            {
                var prereqs = choice.Prereqs;
                string nonAvailableReqForLocked = null;

                // The first prerequisite whose player metadata flag is not exactly 1 locks the
                // choice with a localized "missing upgrade" text naming that prerequisite.
                foreach (var prereq in prereqs)
                {
                    if (string.IsNullOrEmpty(prereq))
                        continue;

                    if ((PlayersManager.GetPlayerAgent(0) as PlayerHuman).Metadata[prereq] != 1)
                    {
                        nonAvailableReqForLocked = GameData.Lang["op_emergency_missing_upgrade"].Replace("{0}", GameData.Lang[prereq]);
                        break;
                    }
                }

                // The resource check runs only when no prerequisite already locked the choice.
                if(string.IsNullOrEmpty(nonAvailableReqForLocked))
                {
                    foreach(var outcome in choice.Outcome)
                    {
                        if (outcome.Key == "ev_op_more_cost")
                        {
                            var player = (PlayersManager.GetPlayerAgent(0) as PlayerHuman);
                            string materialKey =  AIBehaviourOperate.GetMedicineForHealing(operation.Injury.StateID);
                            int.TryParse(outcome.Value, out var percentChange);

                            // The extra cost is a percentage of the injury's operation cost. For
                            // example, a cost of 40 and a value of 25 need 10 units of the
                            // injury's healing medicine in stock.
                            if (player.Resources[materialKey] < Mathf.RoundToInt(operation.Injury.OperationCost * 0.01f * percentChange))
                            {
                                nonAvailableReqForLocked = GameData.Lang["op_emergency_insufficient_resources"];
                                break;
                            }
                        }
                    }
                }

                // A null or empty lock text means the choice is available. Only the first choice
                // sent carries isFirst = true.
                var whatever = new ChoicePromptHolder.CommunicateChoiceInfo(choice.Desc, choice.OutcomeDesc, nonAvailableReqForLocked, isFirst);
                isFirst = false;
                Events.UI.CustomChoicePrompt.OnAddEmergencyChoice.Invoke(whatever);
            }

            // Removing before adding keeps a single subscription when Execute runs again on this
            // shared instance.
            ChoicePrompt.OnOption -= OnOption;
            ChoicePrompt.OnOption += OnOption;
        }

        private void OnOption(string marker, ICommunicateChoiceCallback callback, int id)
        {
            // Every open prompt raises OnOption, so the head doctor's short name is used as the
            // marker to ignore prompts meant for other emergencies.
            if (marker != Header)
                return;

            _operation.ExecuteEmergency(id);

            // Dispose runs after ExecuteEmergency, so the operation is still set while the choice
            // is applied.
            Dispose();
        }

        /// <summary>
        /// Used by the factory for the weighted pool. It passes only if the patient check passes
        /// and the injury's state ID is listed in the row's prereq cells.
        /// </summary>
        public bool CheckRequirements(AIBehaviourOperate operation)
        {
            if (!CheckPatientRequirements(operation))
                return false;

            return Array.IndexOf(Data.prereq_cell, operation.Injury.StateID) > -1;
        }

        /// <summary>
        /// Treats each prereq cell as a param name. A positive value on the head doctor or on the
        /// patient makes this emergency a forced pick in the factory.
        /// </summary>
        public bool CheckParamRequirements(AIBehaviourOperate operation)
        {
            for (int id = 0; id < Data.prereq_cell.Length; ++id)
            {
                if (operation.HeadDoctor.GetParam(Data.prereq_cell[id]) > 0)
                    return true;

                if (operation.Patient.GetParam(Data.prereq_cell[id]) > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only the first choice carrying a fail-chance or success-chance outcome decides the
        /// result. It fails when the patient has op_chance_fail_override at 1 and op_chance_fail at
        /// 0. Choices without either key are skipped, and when no choice has one the result is
        /// true.
        /// </summary>
        public bool CheckPatientRequirements(AIBehaviourOperate operation)
        {
            foreach (Choice choice in _choices)
            {
                if (CheckOutcomeFromChoice(choice, "ev_op_chance_fail"))
                {
                    if (Mathf.Approximately(operation.Patient.GetParam("op_chance_fail_override"), 1) && Mathf.Approximately(operation.Patient.GetParam("op_chance_fail"), 0))
                        return false;

                    return true;
                }
                else if (CheckOutcomeFromChoice(choice, "ev_op_chance_success"))
                {
                    if (Mathf.Approximately(operation.Patient.GetParam("op_chance_fail_override"), 1) && Mathf.Approximately(operation.Patient.GetParam("op_chance_fail"), 0))
                        return false;

                    return true;
                }
            }

            return true;
        }

        private bool CheckOutcomeFromChoice(Choice choice, string outcomeKey)
        {
            foreach (var outcome in choice.Outcome)
            {
                if (outcome.Key == outcomeKey)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The choice index is zero-based into _choices. Out of range gives 0, and the first rehab
        /// outcome found decides the result: ev_op_rehab_shorter with value 3 gives -3,
        /// ev_op_rehab_longer with 3 gives +3. Unparseable values count as 0.
        /// </summary>
        public int GetRehabModifier(int choice)
        {
            if (_choices.Count <= choice)
                return 0;

            foreach (var outcome in _choices[choice].Outcome)
            {
                int.TryParse(outcome.Value, out var val);

                if (outcome.Key == "ev_op_rehab_shorter")
                    return -val;

                if (outcome.Key == "ev_op_rehab_longer")
                    return val;
            }

            return 0;
        }

        /// <summary>
        /// Same pattern as the rehab modifier. A success-chance outcome is negated into a lower
        /// fail chance, and a fail-chance outcome is returned as is.
        /// </summary>
        public int GetFailChanceModifier(int choice)
        {
            if (_choices.Count <= choice)
                return 0;

            foreach (var outcome in _choices[choice].Outcome)
            {
                int.TryParse(outcome.Value, out var val);

                if (outcome.Key == "ev_op_chance_success")
                    return -val;

                if (outcome.Key == "ev_op_chance_fail")
                    return val;
            }

            return 0;
        }

        /// <summary>
        /// current describes the patient's chance without this emergency. effect is filled only
        /// when the chosen choice changes the chance, by passing this emergency and the choice
        /// index to the same query. Both come back as localized text wrapped in the returned color.
        /// The patient is looked up among player 0's actors by PatientId, and if none is found both
        /// stay empty.
        /// </summary>
        public void GetFailChanceDescriptor(int choice, out string current, out string effect)
        {
            current = "";
            effect = "";

            var patient = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindActorByIndex(PatientId) as ActorHuman;

            if (patient == null)
                return;

            var injuryState = patient.GetFirstHealableState();

            injuryState.GetOperationChance(out var successChance, out string chanceText, out current, out Color color, true, null, 0, false);
            current = $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>" + GameData.Lang[current] + "</color>";

            if (_choices.Count <= choice)
                return;

            for (int outcomeId = 0; outcomeId < _choices[choice].Outcome.Length; ++outcomeId)
            {
                var outcome = _choices[choice].Outcome[outcomeId];

                if (outcome.Key == "ev_op_chance_success" || outcome.Key == "ev_op_chance_fail")
                {
                    injuryState.GetOperationChance(out successChance, out chanceText, out effect, out Color effectColor, true, this, choice, false);
                    effect = $"<color=#{ColorUtility.ToHtmlStringRGB(effectColor)}>" + GameData.Lang[effect] + "</color>";
                    return;
                }
            }
        }

        public void GetFailChanceRate(int choice, out string currentRate, out string effectRate)
        {
            currentRate = "";
            effectRate = "";

            var patient = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindActorByIndex(PatientId) as ActorHuman;

            if (patient == null)
                return;

            var injuryState = patient.GetFirstHealableState();

            // This baseline call passes no emergency, so its effect output is used as the fallback
            // effect rate.
            injuryState.GetSuccessChanceRaw(out var successChance, out var successChanceEffect, null, 0, true, true);

            if (_choices.Count <= choice)
            {
                currentRate = GetRateInStars(successChance);
                return;
            }

            for (int outcomeId = 0; outcomeId < _choices[choice].Outcome.Length; ++outcomeId)
            {
                var outcome = _choices[choice].Outcome[outcomeId];

                if (outcome.Key == "ev_op_chance_success" || outcome.Key == "ev_op_chance_fail")
                {
                    // The same query is repeated with this emergency and the choice index, so the
                    // effect rate reflects the choice.
                    injuryState.GetSuccessChanceRaw(out successChance, out successChanceEffect, this, choice, false, true);
                    currentRate = GetRateInStars(successChance);
                    effectRate = GetRateInStars(successChanceEffect);
                    return;
                }
            }

            currentRate = GetRateInStars(successChance);
            effectRate = GetRateInStars(successChanceEffect);
        }

        /// <summary>
        /// Produces a sprite tag whose name ends in the rate number, so a rate of 3 yields the
        /// Events_Star_3 sprite.
        /// </summary>
        private string GetRateInStars(int rate)
        {
            return $"<size=25><#Events_Star_{rate}></size>";
        }

        /// <summary>
        /// Mirrors GetFailChanceDescriptor, but it uses the operation difficulty data and reacts to
        /// doctor energy spend or regain outcomes.
        /// </summary>
        public void GetEnergyUsageDescriptor(int choice, out string current, out string effect)
        {
            current = "";
            effect = "";

            var patient = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindActorByIndex(PatientId) as ActorHuman;

            if (patient == null)
                return;

            var injuryState = patient.GetFirstHealableState();

            injuryState.GetOperationDifficultyData(out var difficultyText, out current, out var color, true, true);
            current = $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>" + GameData.Lang[current] + "</color>";

            if (_choices.Count <= choice)
                return;

            for (int outcomeId = 0; outcomeId < _choices[choice].Outcome.Length; ++outcomeId)
            {
                var outcome = _choices[choice].Outcome[outcomeId];

                if (outcome.Key == "ev_doctor_energy_spend" || outcome.Key == "ev_doctor_energy_regain")
                {
                    injuryState.GetOperationDifficultyData(out difficultyText, out effect, out color, true, true, this, choice);
                    effect = $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>" + GameData.Lang[effect] + "</color>";
                    return;
                }
            }
        }

        /// <summary>
        /// Mirrors GetFailChanceRate for difficulty: a baseline query first, then a query with this
        /// emergency when the choice changes doctor energy.
        /// </summary>
        public void GetEnergyUsageRate(int choice, out string currentRate, out string effectRate)
        {
            currentRate = "";
            effectRate = "";

            var patient = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindActorByIndex(PatientId) as ActorHuman;

            if (patient == null)
                return;

            var injuryState = patient.GetFirstHealableState();

            injuryState.GetOperationDifficulty(out var difficulty, out var difficultyEffect, null, 0);

            if (_choices.Count <= choice)
            {
                currentRate = GetRateInStars(difficulty);
                return;
            }

            for (int outcomeId = 0; outcomeId < _choices[choice].Outcome.Length; ++outcomeId)
            {
                var outcome = _choices[choice].Outcome[outcomeId];

                if (outcome.Key == "ev_doctor_energy_spend" || outcome.Key == "ev_doctor_energy_regain")
                {
                    injuryState.GetOperationDifficulty(out difficulty, out difficultyEffect, this, choice);
                    currentRate = GetRateInStars(difficulty);
                    effectRate = GetRateInStars(difficultyEffect);
                    return;
                }
            }

            currentRate = GetRateInStars(difficulty);
            effectRate = GetRateInStars(difficultyEffect);
        }

        /// <summary>
        /// Reports the absolute resource change for a more-cost or less-cost outcome as a
        /// percentage of the injury's operation cost. For example, a cost of 30 at 10% gives 3. A
        /// cost of 3 at 10% rounds to 0 and is shown as 1.
        /// </summary>
        public void GetCostDescriptor(int choice, out string effect)
        {
            effect = "";

            var patient = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindActorByIndex(PatientId) as ActorHuman;

            if (patient == null)
                return;

            var injuryState = patient.GetFirstHealableState();

            if (_choices.Count <= choice)
                return;

            for (int outcomeId = 0; outcomeId < _choices[choice].Outcome.Length; ++outcomeId)
            {
                var outcome = _choices[choice].Outcome[outcomeId];

                if (outcome.Key == "ev_op_more_cost" || outcome.Key == "ev_op_less_cost")
                {
                    int.TryParse(outcome.Value, out var value);

                    int v = Mathf.RoundToInt(injuryState.OperationCost * 0.01f * value);
                    if (Mathf.Approximately(v, 0))
                        v = 1;

                    effect = v.ToString();
                    return;
                }
            }
        }

        /// <summary>
        /// Only the last matching outcome's text is kept, because each match overwrites effect.
        /// </summary>
        public void GetTimeDescriptor(int choice, out string effect, bool rehab)
        {
            effect = "";

            if (_choices.Count <= choice)
                return;

            for (int outcomeId = 0; outcomeId < _choices[choice].Outcome.Length; ++outcomeId)
            {
                var outcome = _choices[choice].Outcome[outcomeId];
                int.TryParse(outcome.Value, out var val);
                int time;

                if (rehab && (outcome.Key.Contains("rehab_longer") || outcome.Key.Contains("rehab_shorter")))
                {
                    // In rehab mode the shown time is the absolute difference between the rehab
                    // time with this choice and without any emergency.
                    time = Mathf.Abs(_operation.CalculateRehabTime(this, choice) - _operation.CalculateRehabTime(null, 0));
                }
                else
                {
                    // When not in rehab mode, only outcomes whose key contains op_longer or
                    // op_shorter are used. Every other outcome is skipped.
                    if (rehab || !(outcome.Key.Contains("op_longer") || outcome.Key.Contains("op_shorter")))
                        continue;

                    // The value is a percentage of the operation time. For example, 120 minutes at
                    // 50 gives 60.
                    time = (int)(_operation.OperationTime * 0.01f * val);
                }

                // Time is in minutes. 60 gives h=1 and m=0, so the hours-only template is chosen.
                // 90 picks hours-and-minutes, and 45 picks minutes only.
                int h = time / 60;
                int m = time % 60;

                var str = GameData.Lang[h > 0 ? m > 0 ? "time_hours_minutes" : "time_hours" : "time_minutes"];
                builderTime.Clear();
                builderTime.Append(str);

                var hi = str.IndexOf("%h");
                var mi = str.IndexOf("%m");

                // Placeholder positions are found in the template before any filling, and hours
                // are filled before minutes.
                if(hi > -1)
                {
                    builderTime.FillIntToStringBuilder(h, hi, hi + 1);
                }

                if(mi > -1)
                {
                    builderTime.FillIntToStringBuilder(m, mi, mi + 1);
                }

                effect = builderTime.ToString();
            }
        }

        /// <summary>
        /// Returns the parsed value of the first outcome with the given key. A missing key, an
        /// out-of-range choice or an unparseable value all give 0.
        /// </summary>
        public int GetModifier(string modifier, int choice)
        {
            if (_choices.Count <= choice)
                return 0;

            foreach (var outcome in _choices[choice].Outcome)
            {
                int.TryParse(outcome.Value, out var val);

                if (outcome.Key == modifier)
                    return val;
            }

            return 0;
        }

        /// <summary>
        /// Returns the stored value text. Choice replaces empty values with "0", so an empty result
        /// here means the key or the choice was not found.
        /// </summary>
        public string GetModifierRaw(string modifier, int choice)
        {
            if (_choices.Count <= choice)
                return "";

            foreach (var outcome in _choices[choice].Outcome)
            {
                if (outcome.Key == modifier)
                    return outcome.Value;
            }

            return "";
        }

        public bool HasModifier(string modifier, int choice)
        {
            if (_choices.Count <= choice)
                return false;

            foreach (var outcome in _choices[choice].Outcome)
            {
                if (outcome.Key == modifier)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Wraps one numbered choice of a table row. The columns choice{id}_desc, choice{id}_prereq
        /// and choice{id}_outcome hold its text key, prerequisites and outcome list.
        /// </summary>
        private class Choice
        {
            private int _id;
            private string _prereq_column;
            private string _desc_column;
            private DataRow_Emergencies _data;
            private string _lastLanguage = null;
            private string _outcomeDesc;

            /// <summary>
            /// Key/value pairs in row order. Keys are outcome names such as ev_op_less_cost, and
            /// values are the amount or text spliced into the outcome's localized description.
            /// </summary>
            public KeyValuePair<string, string>[] Outcome { get; private set; }
            /// <summary>
            /// Read from the row on each access rather than stored.
            /// </summary>
            public string[] Prereqs => _data.GetCell(_prereq_column); 
            public string Desc => GameData.Lang[_data[_desc_column]];
            /// <summary>
            /// Rebuilt lazily whenever the current language differs from the one it was last built
            /// for.
            /// </summary>
            public string OutcomeDesc
            {
                get
                {
                    TryRemakeOptionsDesc();
                    return _outcomeDesc;
                }
            }

            public Choice(DataRow_Emergencies data, int id)
            {
                _id = id;
                _data = data;
                _prereq_column = $"choice{id}_prereq";
                _desc_column = $"choice{id}_desc";
                var outcomeColumn = $"choice{id}_outcome";
                var outcomeRaw = data.GetCell(outcomeColumn);
                // The cell is a flat list read in pairs. For example, ev_op_less_cost, 20,
                // ev_op_trait and an empty cell become two pairs, and the second value becomes
                // "0". With an odd count, the last entry is dropped.
                Outcome = new KeyValuePair<string, string>[outcomeRaw.Length / 2];

                for (int o = 0; o < outcomeRaw.Length / 2; ++o)
                {
                    string key = outcomeRaw[o * 2];
                    string val = outcomeRaw.Length > 2 * o + 1 ? outcomeRaw[2 * o + 1] : "";
                    if (string.IsNullOrEmpty(val))
                        val = "0";

                    Outcome[o] = new KeyValuePair<string, string>(key, val);
                }

                TryRemakeOptionsDesc();
            }

            /// <summary>
            /// Each outcome's value is localized when it is itself a language key, then put into
            /// {0} of the key's localized text. Good outcomes get a tick and bad ones a cross. All
            /// good lines come before all bad lines, joined by newlines.
            /// </summary>
            private void TryRemakeOptionsDesc()
            {
                // Comparing against the last built language keeps the text cached until the
                // language changes.
                if (_lastLanguage == GameData.CurrentLanguage)
                    return;

                _lastLanguage = GameData.CurrentLanguage;
                _outcomeDesc = "";

                // The lists come from and return to a shared generic pool.
                var goodText = ObjectPool.GetFromGenericPool<List<string>>();
                var badText = ObjectPool.GetFromGenericPool<List<string>>(); ;

                for (int o = 0; o < Outcome.Length; ++o)
                {
                    var replacer = Outcome[o].Value;

                    if (GameData.Lang.TryGetValue(replacer, out var lang))
                        replacer = lang;

                    var desc = GameData.Lang[Outcome[o].Key].Replace("{0}", replacer);

                    if (IsOutcomeGood(Outcome[o].Key))
                    {
                        desc = Tick + IndentStart + desc + IndentEnd;
                        goodText.Add(desc);
                    }
                    else
                    {
                        desc = Cross + IndentStart + desc + IndentEnd;
                        badText.Add(desc);
                    }
                }

                for (int i = 0; i < goodText.Count; ++i)
                {
                    if (_outcomeDesc.Length > 0)
                        _outcomeDesc += "\n";

                    _outcomeDesc += goodText[i];
                }

                for (int i = 0; i < badText.Count; ++i)
                {
                    if (_outcomeDesc.Length > 0)
                        _outcomeDesc += "\n";

                    _outcomeDesc += badText[i];
                }

                ObjectPool.ReturnToGenericPool<List<string>>(goodText);
                ObjectPool.ReturnToGenericPool<List<string>>(badText);
            }

            /// <summary>
            /// Anything not listed here, including unknown keys, is shown with the cross as a bad
            /// outcome.
            /// </summary>
            private bool IsOutcomeGood(string rawKey)
            {
                switch (rawKey)
                {
                    case "ev_op_shorter":
                    case "ev_op_rehab_shorter":
                    case "ev_op_less_cost":
                    case "ev_op_chance_success":
                    case "ev_op_wound_reappear_time_longer":
                    case "ev_op_trait":
                    case "ev_op_morale_gain":
                    case "ev_doctor_energy_regain":
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
