/*
 * Holds patient cards for one rehab outcome and decides which patients the box accepts. CanAddCard
 * filters by job, disability and an allowedRehab bitmask. When an add is refused on a typed box,
 * TryAddCard opens a prompt saying why. Every add or removal recomputes a reward line from the
 * cards' morale or drafts gains, writing digits into cached StringBuilder templates. Selecting the
 * box asks RehabTableManager to open it, and deselecting clears it again. For emergencies,
 * PrepareCardsForEmergency collects cards first, and then either DisposePreparedCards removes them
 * or UnprepareCardsForEmergency drops the list.
 */
using Base;
using DG.Tweening;
using FMODUnity;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class RehabPatientCardBox : PatientCardBox
    {
        /// <summary>
        /// Language keys looked up in GameData.Lang for the refusal prompt; the VIP check wins over
        /// civilian, and any other refused patient gets the unit message.
        /// </summary>
        private const string CIVILIAN_BOX = "civilian_cant_use_box";
        private const string VIP_BOX = "vip_cant_use_box";
        private const string UNIT_BOX = "notFitUnit_cant_use_box";

        /// <summary>
        /// Any and the default value mark a generic box: it shows no refusal prompt and no reward
        /// text.
        /// </summary>
        [SerializeField]
        private RehabTableManager.CardBoxType type;

        [SerializeField]
        private TMP_Text rewardText;
        public Transform outPosition;
        public Transform topPosition;
        public Transform bottomPosition;

        //rehabReleaseEffect
        private int _releaseEffectsDraftsMarker;
        private int _releaseEffectsMoraleMarker;

        /// <summary>
        /// The count and language the builders were last built for; a change in either one rebuilds
        /// them.
        /// </summary>
        private int lastCount = 0;
        private string _lastLanguage;
        private StringBuilder _releaseEffectsBuilderMd;
        private StringBuilder _releaseEffectsBuilderMorale;


        public RehabTableManager.CardBoxType Type => type;
        /// <summary>
        /// Filled by PrepareCardsForEmergency and null until Awake runs.
        /// </summary>
        public List<PatientCard> PrepardCards { get; set; } //this reference is to discard actors that are around

        public override void Awake()
        {
            base.Awake();

            PrepardCards = new List<PatientCard>();
        }

        /// <summary>
        /// Brings the reward text in line with the current cards each time the box becomes active.
        /// </summary>
        private void OnEnable()
        {
            UpdateRewardCount();
        }

        public override bool TryAddCard(PatientCard card, bool force = true)
        {
            if (!base.TryAddCard(card, force))
            {
                // Generic boxes refuse silently; typed boxes explain the refusal in an image
                // prompt that shows the patient's short name and face.
                if (type != RehabTableManager.CardBoxType.Any && type != default(RehabTableManager.CardBoxType))
                {
                    string cantUseBoxKey = "";
                    if (card.Patient.GetParam("vip") > 0.5f)
                        cantUseBoxKey = VIP_BOX;
                    else if (card.Patient.IsJob("civilian"))
                        cantUseBoxKey = CIVILIAN_BOX;
                    else
                        cantUseBoxKey = UNIT_BOX;

                    var promptData = new Base.GenericEvents.ImagePromptHolder.ImagePromptData(card.Patient.ToStringShort(), "", GameData.Lang[cantUseBoxKey], card.Patient.Face);
                    Base.Events.Generic.ImagePrompt.OnOpen.Invoke(card.Patient.ToStringShort(), promptData);
                }
                return false;
            }
            return true;
        }

        public override bool CanAddCard(PatientCard card, bool force = false)
        {
            // The checks run in order: enemy soldiers fit only the HQ box, and then non-soldiers
            // or disabled soldiers fit only ReleaseFromDuty, whatever force is.
            if (card.Patient.IsJob("enemy_soldier"))
                return type == RehabTableManager.CardBoxType.HQ;

            if (!card.Patient.IsJob("soldier") || card.Patient.HasState("disability"))
                return type == RehabTableManager.CardBoxType.ReleaseFromDuty;

            // allowedRehab is a bitmask of permitted boxes, and 0 means no limit. For example, 3
            // allows Trenches (1 & 3) and HQ (2 & 3) but not ReleaseFromDuty (4 & 3 = 0). A box
            // type outside these three maps to 0 and accepts the card.
            int allowedRehab = (int)card.Patient.GetParam("allowedRehab");
            if (allowedRehab != 0)
            {
                int filter = type switch
                {
                    RehabTableManager.CardBoxType.Trenches => 1,
                    RehabTableManager.CardBoxType.HQ => 2,
                    RehabTableManager.CardBoxType.ReleaseFromDuty => 4,
                    _ => 0,
                };
                if (filter == 0)
                    return true;
                return (filter & allowedRehab) > 0;
            }

            return true;
        }

        protected override void OnCardAdded(PatientCard card)
        {
            UpdateRewardCount();
            // Records the box only as a tentative decision; the final PostRehabDecision is written
            // in CarryOutDecision.
            card.Patient.SetParamModifier("Temp_PostRehabDecision", (int)type);
        }

        public override void RefreshCardsList() { }

        protected override void OnCardRemoved(PatientCard card)
        {
            UpdateRewardCount();
        }

        public override void OnSelect()
        {
            base.OnSelect();

            // Opens the box only when base selection actually left it selected.
            if (!IsSelected)
                return;

            MonoSingleton<RehabTableManager>.Instance.SetOpened(this, false, true);
        }

        protected override bool CanBeSelected()
        {
            return true;
        }

        public override void OnDeselect()
        {
        }

        public override void OnHover()
        {
        }

        public override void OnDehover()
        {
        }

        private void UpdateRewardCount()
        {
            // Only ReleaseFromDuty sums MoraleGain and only HQ sums DraftsGain. Any other typed
            // box, such as Trenches, stays at 0 and hides the text, and cards that are not
            // RehabPatientCard add nothing.
            if (type == RehabTableManager.CardBoxType.Any || type == default(RehabTableManager.CardBoxType))
                return;

            int count = 0;
            foreach (var card in Cards)
            {
                RehabPatientCard rehabCard = card as RehabPatientCard;
                if (rehabCard == null)
                    continue;

                if (type == RehabTableManager.CardBoxType.ReleaseFromDuty)
                {
                    count += rehabCard.Details.MoraleGain;
                }
                else if (type == RehabTableManager.CardBoxType.HQ)
                {
                    count += rehabCard.Details.DraftsGain;
                }
            }

            // A zero total hides the text instead of showing +0.
            if (count == 0)
            {
                rewardText.gameObject.SetActive(false);
                return;
            }

            rewardText.gameObject.SetActive(true);
            // Rebuilds the templates before writing, since the morale layout depends on how many
            // digits count / 10 has.
            RefreshReleaseBuilderIfNeeded(count);

            if (type == RehabTableManager.CardBoxType.ReleaseFromDuty)
            {
                // Morale gains are counted in tenths, so a count of 125 splits into 12 and 5 and
                // reads +12.5%, while 73 reads +7.3%. With two integer digits, every slot after
                // the integer part moves one position right.
                var moraleAsInt = count / 10;
                var digitCount = moraleAsInt >= 10 ? 1 : 0;

                TextUtility.FillIntToStringBuilder(_releaseEffectsBuilderMorale, moraleAsInt, _releaseEffectsMoraleMarker + 0, _releaseEffectsMoraleMarker + digitCount); //index 1 reserved for decimal dot
                // The fraction digit goes just after the separator: at marker + 2 for one integer
                // digit, or at marker + 3 for two.
                TextUtility.FillIntToStringBuilder(_releaseEffectsBuilderMorale, count % 10, _releaseEffectsMoraleMarker + 2 + digitCount, _releaseEffectsMoraleMarker + 2 + digitCount);
                rewardText.SetText(_releaseEffectsBuilderMorale);
            }
            else
            {
                // Drafts are whole numbers written over the %dd placeholder, offsets 1 to 3 of
                // +%dd.
                TextUtility.FillIntToStringBuilder(_releaseEffectsBuilderMd, count, _releaseEffectsDraftsMarker, _releaseEffectsDraftsMarker + 2, true);
                rewardText.SetText(_releaseEffectsBuilderMd);
            }
        }

        private void RefreshReleaseBuilderIfNeeded(int count)
        {
            // Skips the work when neither the language nor the total changed, so repeated updates
            // reuse the same builders.
            if (_lastLanguage == GameData.CurrentLanguage && lastCount == count) return;
            lastCount = count;
            _lastLanguage = GameData.CurrentLanguage;

            string baseTextMd = "+%dd";
            _releaseEffectsBuilderMd = new StringBuilder(baseTextMd, baseTextMd.Length);

            int moraleDigitCount = MathUtility.CountDigits(count / 10);
            // With the marker at 1, +%mm% has one integer slot at 1, the separator at 2 and the
            // fraction at 3. +%mmm% has integer slots 1 and 2, the separator at 3 and the fraction
            // at 4, and keeps the trailing %.
            string baseTextMorale = moraleDigitCount == 1 ? "+%mm%" : "+%mmm%";
            _releaseEffectsBuilderMorale = new StringBuilder(baseTextMorale, baseTextMorale.Length);

            _releaseEffectsDraftsMarker = baseTextMd.IndexOf("%d");
            _releaseEffectsMoraleMarker = baseTextMorale.IndexOf("%mm");

            // Takes the first character of the current culture's decimal separator, which may be a
            // comma rather than a dot.
            _releaseEffectsBuilderMorale[_releaseEffectsMoraleMarker + (moraleDigitCount <= 1 ? 1 : 2)] = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
        }

        protected override bool ShouldDeselect()
        {
            // Deselection goes ahead only while the manager singleton exists, because PostDeselect
            // calls it.
            return MonoSingleton<RehabTableManager>.Instance != null;
        }

        protected override void PostDeselect()
        {
            // Clears the manager's opened box by passing null.
            MonoSingleton<RehabTableManager>.Instance.SetOpened(null, false, true);
        }

        protected override void CarryOutDecision(ActorHuman patient)
        {
            // Stores the box type as the patient's final decision, as an int parameter.
            patient.SetParamModifier("PostRehabDecision", (int)type);
        }

        public override void DisposeCards(bool immediate = true)
        {
            base.DisposeCards(immediate);
            // Announces the fate only after the base class has disposed of the cards.
            Events.Gameplay.Wounded.OnFateDecided.Invoke("rehab");
        }

        public void PrepareCardsForEmergency(PlayerHuman player, PlayerActorsContainer.EmergencyType type, Vector2 rehabTreshold)
        {
            if (PrepardCards.Count > 0) //should have been emptied
                PrepardCards.Clear();

            // Walks backwards, so PrepardCards ends up in reverse box order. The cards stay in the
            // box until DisposePreparedCards removes them.
            for (int i = Cards.Count - 1; i >= 0; --i)
            {
                if (player.Actors.ActorShouldAttendToEmergency(Cards[i].Patient, type, rehabTreshold))
                {
                    PrepardCards.Add(Cards[i]);
                }
            }
        }

        public void UnprepareCardsForEmergency()
        {
            // Drops the selection and leaves every card in the box.
            PrepardCards.Clear();
        }

        public void DisposePreparedCards()
        {
            // Removes each prepared card, then empties the list so that a later prepare starts
            // fresh.
            foreach (var card in PrepardCards)
            {
                RemoveCard(card);
            }

            PrepardCards.Clear();
        }
    }
}
