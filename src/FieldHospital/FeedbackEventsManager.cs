/*
 * Shows short feedback lines in an image prompt when a wounded feedback event fires. Events are
 * dropped when reactions are blocked, a prompt is open, the patient is a VIP, the random chance
 * fails, or the cooldown is running. Otherwise it picks a game data entry of that feedback type
 * whose requirements the patient meets. The line is shown with a face from the mood data, the
 * patient, or a matching carer. Because it listens to the prompt open and close events, its own
 * prompt also marks it busy. A non-priority prompt starts the cooldown that Update counts down.
 */
using System;
using System.Collections.Generic;
using Base;
using Base.GenericEvents;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FieldHospital {
    public class FeedbackEventsManager : MonoSingleton<FeedbackEventsManager> {

        /// <summary>
        /// Set and cleared by the image prompt open and close handlers. While it is set, every
        /// feedback event is ignored.
        /// </summary>
        private bool    choicePromptsIsBusy = false;
        private float   countdownTime;
        /// <summary>
        /// True while the cooldown runs. It blocks only non-priority feedback.
        /// </summary>
        private bool    untilcd;
        private float   cooldownTime;

        public override void Awake() {
            base.Awake();
            cooldownTime = GameData.Etc.feedback_event.internal_cooldown_float;
            countdownTime = cooldownTime;
            Events.Gameplay.Wounded.OnFeedback        += OnFeedbackEvent;
            Base.Events.Generic.ImagePrompt.OnOpen    += SetChoicePromptStateBusy;
            Base.Events.Generic.ImagePrompt.OnClose   += SetChoicePromptStateFree;
        }

        public override void OnDestroy() {
            base.OnDestroy();
            Events.Gameplay.Wounded.OnFeedback        -= OnFeedbackEvent;
            Base.Events.Generic.ImagePrompt.OnOpen    -= SetChoicePromptStateBusy;
            Base.Events.Generic.ImagePrompt.OnClose   -= SetChoicePromptStateFree;
        }

        private void Update() {
            // When the cooldown ends, the countdown is reset to the full cooldown for the next
            // prompt.
            if (untilcd) {
                countdownTime -= Time.deltaTime;
                if (countdownTime < 0) {
                    untilcd = false;
                    countdownTime = cooldownTime;
                }
            }
        }
        
        private void OnFeedbackEvent(ActorHuman patient, ActorHuman carer, string feedbackType, bool isPriority) {
            if ((PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Metadata["ReactionsBlocked"] == 1) {
                return;
            }

            if (choicePromptsIsBusy) {
                return;
            }

            if (patient.GetParam("vip") > 0.5f) {
                return; //Если пациент - подопечный, никаких фидбеков не будет
            }

            // A positive chatterbox cheat value skips both the chance roll and the cooldown.
            if (DebugConsole.GetCheat("chatterbox") <= 0) {
                float val    = Random.Range(0f, 1f);
                float chance = isPriority ? GameData.Etc.feedback_event.spawn_chance_priority_float : GameData.Etc.feedback_event.spawn_chance_float;
                // Example: with a chance of 0.3, a roll of 0.45 drops the event. Priority events
                // use their own chance.
                if (val > chance) {
                    return;
                }

                if (!isPriority && untilcd == true) {
                    return;
                }
            }

            var pairs   = ObjectPool.GetFromGenericPool<List<KeyValuePair<string, string>>>();
            var matches = ObjectPool.GetFromGenericPool<List<string>>();
            var victim  = ObjectPool.GetFromGenericPool<List<string>>();
            
            pairs.Add(new KeyValuePair<string, string>("type", feedbackType));
            GameData.Feedback.GetAllMatches(pairs, ref matches);
            var soldier = patient.IsJob("soldier");
            for (int i = 0; i < matches.Count; i++) {
                // Lines voiced by the patient are used only when the patient has the soldier job.
                if (GameData.Feedback[matches[i]].key_character == "patient" && !soldier) {
                    continue;
                }

                // An entry qualifies only when every requirement cell passes. Empty cells count as
                // passing.
                int numCorrectValues = 0;
                var length = GameData.Feedback[matches[i]].requirements_cell.Length;
                for (int j = 0; j < length; j++) {
                    string requirement = GameData.Feedback[matches[i]].requirements_cell[j];
                    if (string.IsNullOrEmpty(requirement)) {
                        numCorrectValues++;
                        continue;
                    }

                    // A range cell that fails to parse gives 0 as the comparison value.
                    int.TryParse(GameData.Feedback[matches[i]].range_cell[j], System.Globalization.NumberStyles.Any,
                        GameData.FloatParseInfo, out int feedBackValue);
                    // If is_birthday is required but the patient has no birthday, the chain falls
                    // through to the generic check, which looks up additional info under the name
                    // is_birthday.
                    if (GameData.Feedback[matches[i]].requirements_cell[j].Equals("is_birthday") && patient.HasBirthday()) {
                        numCorrectValues++;
                    }
                    else if (GameData.Feedback[matches[i]].requirements_cell[j].Equals("ad_age")) {
                        if (CheckCondition(patient.GetAge(), feedBackValue, GameData.Feedback[matches[i]].condition_cell[j])) {
                            numCorrectValues++;
                        }
                    } else {
                        if (CheckCondition(patient.GetAdditionalInfo(requirement), feedBackValue, GameData.Feedback[matches[i]].condition_cell[j])) {
                            numCorrectValues++;
                        }
                    }
                }

                // Example: three cells, one empty and two passing, gives 3 == 3, so the entry
                // qualifies.
                if (numCorrectValues == length) {
                    victim.Add(matches[i]);
                }
            }

            var foundCorrectValue = "";
            // One match is used directly and several are chosen by the weight column. With none,
            // the empty string means nothing is shown.
            if (victim.Count == 1) {
                foundCorrectValue = victim[0];
            }
            else if (victim.Count > 1) {
                foundCorrectValue = GameData.Feedback.GetWeightedMatch("weight", null, null, victim);
            }

            if (!String.IsNullOrEmpty(foundCorrectValue)) {
                var talker    = GameData.Feedback[foundCorrectValue].key_character;
                var character = "Nobody";
                Sprite faceToPass = null;
                // A talker with mood data gets its Neutral face and localized name. A patient
                // talker uses the patient. Any other talker uses the carer, but only if the
                // carer's job fits.
                if (CharacterMoodHolder.GetCharacterMoodData(talker, "Neutral", false, out var sprite, out var soundEvent)) {
                    faceToPass = sprite;
                    character = GameData.Lang[talker];
                } else if (talker == "patient") {
                    character = patient.ToStringShort();
                    faceToPass = patient.Face;
                } else if (carer != null) {
                    if (ActorMovable.IsJobCompatible(carer.Job, talker)) {
                        character = carer.ToStringShort();
                        faceToPass = carer.Face;
                    }
                }

                // If no face was found, no prompt opens and the cooldown is not started.
                if (faceToPass != null) {
                    var data = new ImagePromptHolder.ImagePromptData(character, "", GameData.Lang[foundCorrectValue], faceToPass, false, false, 2f, "");
                    // Raising OnOpen also runs SetChoicePromptStateBusy, so later feedback is
                    // blocked until this prompt closes.
                    Base.Events.Generic.ImagePrompt.OnOpen(patient.ToStringShort(), data);
                    if (!isPriority) {
                        untilcd = true;
                    }
                    
                }
            }
            
            // The pooled lists are taken only after all the early returns, so every path that
            // takes them returns them here.
            ObjectPool.ReturnToGenericPool(pairs);
            ObjectPool.ReturnToGenericPool(matches);
            ObjectPool.ReturnToGenericPool(victim);
        }

        /// <summary>
        /// Any condition other than the five operators, including an empty one, falls back to
        /// equality. Example: a value of 3 with condition "=" and feedBackValue 3 passes.
        /// </summary>
        private bool CheckCondition(int valueFromActor, int feedBackValue, string condition) {
            switch (condition) {
                case ">":
                    return valueFromActor > feedBackValue;
                case ">=":
                    return valueFromActor >= feedBackValue;
                case "<":
                    return valueFromActor < feedBackValue;
                case "<=":
                    return valueFromActor <= feedBackValue;
                case "!=":
                    return valueFromActor != feedBackValue;
                default:
                    return valueFromActor.Equals(feedBackValue);
            }
        }
        
        private void SetChoicePromptStateBusy(string marker, ImagePromptHolder.ImagePromptData promptData) {
            choicePromptsIsBusy = true;
        }

        private void SetChoicePromptStateFree(string marker) {
            choicePromptsIsBusy = false;
        }
    }
}
