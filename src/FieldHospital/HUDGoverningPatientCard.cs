using UnityEngine;
using UnityEngine.UI;
using Base;
using TMPro;
using System.Collections;
using System.Text;
using FSM;
using System.Collections.Generic;
using FMODUnity;
using EPOOutline;
using Unity.Collections.LowLevel.Unsafe;

namespace FieldHospital{
    /// <summary>
    /// Represents the small, bubble shaped interractable card that shows up in the decision panel.
    /// </summary>
    public class HUDGoverningPatientCard : HUDButton {
        /// <summary>
        /// Organizes the displayed data that lets the player to now how severe is the injury.
        /// </summary>
        [SerializeField]
        TMP_Text costText;
        [SerializeField]
        Image woundImage;
        [SerializeField]
        TMP_Text timeToDeathText;
        [SerializeField]
        TMP_Text operationTime;

        /// <summary>
        /// Builders preparing short strings created and initialized once as textual data changes datapoint values.
        /// </summary>
        StringBuilder costBuilder;
        StringBuilder timeToDeathBuilder;
        StringBuilder timeToOperateBuilder;

        /// <summary>
        /// The object that holds all the information related to different injures, providing both the cost
        /// and times related calculations from wounded data.
        /// </summary>
        HUDGoverningHelper governingHelper;

        /// <summary>
        /// Handling the movement of the card, both the visuals and the organization.
        /// </summary>
        HUDGoverningDecisionView parent;
        int siblingIndex;
        float hoverT;
        [SerializeField]
        Vector2 hoverOffset;
        Vector3 originalPosition;
        public ActorHuman Actor{get; private set;}
        RectTransform rectTransform => transform as RectTransform;


        /// <summary>
        /// Initializing the string builders and acquiring references.
        /// </summary>
        private void Awake() {
            // Each builder is pre-filled to its full display width because AssignActor writes slot
            // 0 directly through the indexer, and that slot must already exist. ">99h" is four
            // characters: a marker in slot 0, two digits, then 'h'.
            costBuilder = new StringBuilder(2);
            costBuilder.Append("99");
            timeToDeathBuilder = new StringBuilder(4);
            timeToDeathBuilder.Append(">99h");
            timeToOperateBuilder = new StringBuilder(4);
            timeToOperateBuilder.Append(">99h");
            // GetComponentInParent also searches this object and every ancestor, so the card has
            // to sit somewhere under a HUDGoverningHelper and a HUDGoverningDecisionView.
            governingHelper = GetComponentInParent<HUDGoverningHelper>();
            parent = GetComponentInParent<HUDGoverningDecisionView>();
            siblingIndex = transform.GetSiblingIndex();
            // The rest position is captured only once. HoverAnim always lerps from this point, so
            // a layout change after Awake makes the card snap back to where it first was.
            originalPosition = rectTransform.anchoredPosition;
        }


        /// <summary>
        /// Sets the patient that the card will represent and visualize.
        /// </summary>
        /// <param name="actor">New patient, or no patient at all.</param>
        public void AssignActor(ActorHuman actor) {

            // Setting horizontal navigation to unavailable, so that we stop some redundant traversals.
            var navigation = Button.navigation;
            // Both links are cleared on every assignment. The cards manager then reconnects only
            // neighbours that both hold a patient, so empty cards end up unreachable by horizontal
            // navigation.
            navigation.selectOnLeft = null;
            navigation.selectOnRight = null;
            Button.navigation = navigation;

            // An empty slot stays visible but cannot be clicked or activated.
            Button.interactable = actor != null;
            this.Actor = actor;
            ToggleVisuals(actor);
            // The previous patient's text stays in the hidden labels. Everything below assumes a
            // real actor.
            if(!actor) return;

            ActorStateInjury injury = actor.GetFirstHealableState();
            int cost = governingHelper.GetHealingCost(actor);
            int ttd = Mathf.RoundToInt(governingHelper.GetTimeToDeath(actor));

            // Rotating the icon randomly for a bit of variation.
            // I'd like to use the actor directly, but it wass too expensive (for some reason).
            float angle = Mathf.LerpAngle(-10, 10, (this.Actor.RandomSeed % 100) / 100.0f);
            woundImage.transform.localEulerAngles = Vector3.forward * angle;

            // Fetching the correct icon for the state that this actor has.
            woundImage.sprite = IconContainer.FindWoundIcon(injury.StateID);

            // Asigning the bubble values and preparing their strings.
            TextUtility.FillIntToStringBuilder(costBuilder, cost);
            // A rounded time of 1 or less, including zero or negative values, always shows as
            // "<1h". Every other value gets a blank marker in slot 0.
            if(ttd <= 1) {
                timeToDeathBuilder[0] = '<';
                ttd = 1;
            }
            else timeToDeathBuilder[0] = ' ';
            TextUtility.FillIntToStringBuilder(timeToDeathBuilder, ttd, 1, 2);
            costText.SetText(costBuilder);
            timeToDeathText.SetText(timeToDeathBuilder);

            // The operation time goes to whole minutes and then back to whole hours, truncating on
            // the way. For example, 2.7 becomes 162 and then 2, while 0.5 becomes 30, then 0, and
            // is clamped to 1.
            int opTime = (int)(injury.OperationTime * 60f);
            opTime = Mathf.Max(opTime / 60, 1);
            // After the clamp, opTime is never below 1, so this marks every operation whose whole
            // hours come to 1.
            if(opTime <= 1) {
                timeToOperateBuilder[0] = '<';
            }
            else timeToOperateBuilder[0] = ' ';
            TextUtility.FillIntToStringBuilder(timeToOperateBuilder, opTime, 1, 2);
            operationTime.SetText(timeToOperateBuilder);
        }


        /// <summary>
        /// Enables the display of card content.
        /// </summary>
        private void ToggleVisuals(bool toggle) {
            costText.enabled = toggle;
            woundImage.enabled = toggle;
            timeToDeathText.enabled = toggle;
            operationTime.enabled = toggle;
        }


        /// <summary>
        /// Further expands the behaviour upon card selection. It also handles the cards visual by a short hover popup animation.
        /// </summary>
        public override void Select(bool withMouse) {
            base.Select(withMouse);
            // Do nothing if the actor does not correspond to a card.
            if(!Actor || (TutorialManager.IsActive && !TutorialManager.IsControlAvailable(gameObject))) return;
            // Only one hover coroutine may run at a time. hoverT survives the stop, so a reversed
            // animation continues from the card's current height.
            StopAllCoroutines();
            StartCoroutine(HoverAnim(1));
        }


        /// <summary>
        /// Further expands the behaviour upon card deselection by returning the card into its original location.
        /// </summary>
        public override void Deselect() {
            base.Deselect();
            StopAllCoroutines();
            StartCoroutine(HoverAnim(0));
        }


        /// <summary>
        /// Passess the actor (patient) in timeframe of card activation, to the governing panel.
        /// </summary>
        public void OnCardActivate() {
            parent.AssignActor(Actor);
        }


        /// <summary>
        /// Animates the card being hovered over.
        /// </summary>
        private IEnumerator HoverAnim(float t) {
            // At 15 units per second, a full rise or fall takes about 1/15 s. hoverT squared makes
            // the lift start slowly. Unscaled time keeps the animation running when the game's
            // time scale is changed.
            Vector3 targetPosition = originalPosition + (Vector3)hoverOffset;
            float dt = Time.unscaledDeltaTime;
            while(!Mathf.Approximately(hoverT, t)) {
                rectTransform.anchoredPosition = Vector3.Lerp(originalPosition, targetPosition, hoverT * hoverT);
                yield return new WaitForSecondsRealtime(dt);
                dt = Time.unscaledDeltaTime;
                hoverT = Mathf.MoveTowards(hoverT, t, dt * 15);
            }
            // The loop ends on approximate equality and moves the card before each step, so this
            // line places it exactly at the end point.
            rectTransform.anchoredPosition = Vector3.Lerp(originalPosition, targetPosition, t);
        }

        
        /// <summary>
        /// Connects the horizontal navigation in both directions with the provided left neighbor.
        /// </summary>
        public void ConnectLeftNeighbor(HUDGoverningPatientCard other) {
            // Navigation is a struct, so each side is copied, changed and assigned back. Editing
            // the copy alone would have no effect.
            var navigation = Button.navigation;
            // Assigning one direction of the navigation.
            navigation.selectOnLeft = other.Button;
            Button.navigation = navigation;
            // Assigning the opposite direction of the navigation.
            navigation = other.Button.navigation;
            navigation.selectOnRight = Button;
            other.Button.navigation = navigation;
        }

    }
}
