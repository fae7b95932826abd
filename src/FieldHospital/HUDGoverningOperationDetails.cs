/*
 * Fills the open file's detail fields for the current patient: wound name and icon, health lost
 * per hour, cost breakdown, operation time and amputation stamp. Update redraws the health bar,
 * its label and the time to death every frame. Text goes through preallocated StringBuilders that
 * are filled in place, and their first character is used as a '<', '-' or space prefix.
 */
using System.Text;
using Base;
using FieldHospital;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDGoverningOperationDetails : MonoBehaviour, IViewElement<ActorHuman>
    {
        // WOUND
        [Space] 
        [SerializeField] private Image woundStamp = null;
        /// <summary>
        /// Largest stamp jitter per axis; the x range moves the stamp along local y, and the y
        /// range along local x.
        /// </summary>
        [SerializeField] private Vector2 stampOffset = Vector2.zero;
        [SerializeField] private TMP_Text woundName = null;
        [SerializeField] private TMP_Text woundEffect = null;

        // TIME TO OPERATE & DIE
        [Space] 
        [SerializeField] private TMP_Text timeToDeath = null;
        [SerializeField] private TMP_Text operationTime = null;

        // HEALING COSTS
        [Space] 
        [SerializeField] private TMP_Text healingCostBase = null;
        [SerializeField] private TMP_Text healingCostModifiers = null;
        [SerializeField] private TMP_Text healingCostTotal = null;

        // HEALTH
        [Space] 
        [SerializeField] private Image healthSlider = null;
        [SerializeField] private TMP_Text healthSliderValue = null;
        [SerializeField] private Transform healthAnchorTop = null;
        [SerializeField] private Transform healthAnchorBottom = null;

        // EXTRAS
        [Space] 
        [SerializeField] private Image amputateStamp = null;

        private StringBuilderOverseer _woundEffectBuilder;
        private StringBuilder _timeToOperateBuilder;
        private StringBuilder _timeToDeathBuilder;
        private StringBuilder _healthPercentBuilder;
        private StringBuilder _healingCostBuilder;

        private HUDGoverningHelper governingHelper;
        private ActorHuman actor;

        private void Awake()
        {
            _woundEffectBuilder = new StringBuilderOverseer("HUD_GOV_HealthPerHour", true);
            // The initial content sets the builder's length; position 0 is later overwritten with
            // '<' or a space.
            _timeToOperateBuilder = new StringBuilder(">99h");
            _timeToDeathBuilder = new StringBuilder(">99h");
            _healthPercentBuilder = new StringBuilder(4);
            _healthPercentBuilder.Append("100%");
            // Position 0 carries the sign or a space, and the digits follow.
            _healingCostBuilder = new StringBuilder(3);
            _healingCostBuilder.Append("-99");

            // Found in a parent, the GameObject holding the decision view.
            governingHelper = this.GetComponentInParent<HUDGoverningHelper>();
        }

        public void UpdateVisuals(ActorHuman actor)
        {
            this.actor = actor;

            ToggleVisuals(actor);
            if (!actor) return;

            var wound = actor.GetFirstHealableState();
            
            woundName.SetText(GameData.Lang[wound.StateID]);

            // The seed-based angle and offsets give each patient the same stamp placement each
            // time.
            var angle = Mathf.LerpAngle(-20f, 20f, (actor.RandomSeed % 2137) / 2137f);
            var offsetA = Mathf.Lerp(-stampOffset.x, stampOffset.x, (actor.RandomSeed % 420) / 420f);
            var offsetB = Mathf.Lerp(-stampOffset.y, stampOffset.y, (actor.RandomSeed % 69) / 69f);
            woundStamp.transform.localEulerAngles = Vector3.forward * angle;
            woundStamp.transform.localPosition = new Vector2(offsetB, offsetA);
            woundStamp.sprite = IconContainer.FindWoundIcon(wound.StateID);
            
            var depletionPerHour = GameData.Injuries[wound.StateID].hp_depletion_int;
            var healthPerHour = actor.HealthMax / 100f / Actor.STAT_RESOLUTION;
            // Depletion is divided by one hundredth of max health scaled down by STAT_RESOLUTION
            // and rounded, such as a depletion of 4 against 2 showing 2.
            _woundEffectBuilder.SetValue(Mathf.RoundToInt(depletionPerHour / healthPerHour), woundEffect);

            var cost = governingHelper.GetHealingCost(actor);
            var mod = governingHelper.GetCostModifier(actor);
            
            // One builder is reused three times; each fill is followed by its prefix write and
            // SetText before the next fill overwrites it.
            TextUtility.FillIntToStringBuilder(_healingCostBuilder, mod, 1, 2, true, ' ');
            _healingCostBuilder[0] = '-';
            healingCostModifiers.SetText(_healingCostBuilder);
            
            TextUtility.FillIntToStringBuilder(_healingCostBuilder, cost, 1, 2, true, ' ');
            _healingCostBuilder[0] = ' ';
            healingCostBase.SetText(_healingCostBuilder);
            
            // Same formula as GetTotalHealingCost, so the total never shows below 1.
            TextUtility.FillIntToStringBuilder(_healingCostBuilder, Mathf.Max(cost - mod, 1), 1, 2, true, ' ');
            healingCostTotal.SetText(_healingCostBuilder);

            // Truncated through minutes: 1.9 hours gives 114 minutes and 1 hour, and 0.5 gives 0,
            // clamped to 1.
            var minutes = (int) (wound.OperationTime * 60f);
            var hours = minutes / 60;
            hours = Mathf.Max(hours, 1);

            // After the clamp, anything under two full hours shows as '<1'.
            if (hours <= 1) _timeToOperateBuilder[0] = '<';
            else _timeToOperateBuilder[0] = ' ';

            TextUtility.FillIntToStringBuilder(_timeToOperateBuilder, hours, 1, 2, false, ' ');
            operationTime.SetText(_timeToOperateBuilder);

            amputateStamp.enabled = governingHelper.IsMarkedForAmputation(actor);
        }

        public void ToggleVisuals(bool toggle)
        {
            woundStamp.enabled = toggle;
            woundName.enabled = toggle;
            woundEffect.enabled = toggle;
            timeToDeath.enabled = toggle;
            operationTime.enabled = toggle;
            healingCostBase.enabled = toggle;
            healingCostModifiers.enabled = toggle;
            healingCostTotal.enabled = toggle;
            healthSlider.enabled = toggle;
            healthSliderValue.enabled = toggle;

            // IsMarkedForAmputation returns false for a null patient, so this is safe to call
            // before one is assigned.
            amputateStamp.enabled = toggle && governingHelper.IsMarkedForAmputation(actor);
        }

        private void Update()
        {
            if (actor)
            {
                UpdateHealthState(actor);
            }
        }

        private void UpdateHealthState(ActorHuman actor, bool force = false)
        {
            // For example, a health fraction of 0.834 gives 83.
            var percentage = Mathf.RoundToInt(actor.HealthPercentage * 100f);
            var sameHealthPercentage = false;
            if (!force && Mathf.RoundToInt(healthSlider.fillAmount) == percentage)
                sameHealthPercentage = true;

            healthSlider.fillAmount = actor.HealthPercentage;

            {
                TextUtility.FillIntToStringBuilder(_healthPercentBuilder, percentage, 0, 2, false, ' ');
                healthSliderValue.SetText(_healthPercentBuilder);
                // The label slides between the two anchors in step with the health fraction.
                healthSliderValue.transform.position = Vector3.Lerp(
                    healthAnchorBottom.position, healthAnchorTop.position,
                    actor.HealthPercentage);
            }

            // The bar and its label always update; time to death is recomputed only when
            // sameHealthPercentage is false.
            if (sameHealthPercentage)
                return;

            var time = Mathf.RoundToInt(governingHelper.GetTimeToDeath(actor));
            // Results of 1 or less, including 0, show as '<1'.
            if (time <= 1)
            {
                _timeToDeathBuilder[0] = '<';
                time = 1;
            }
            else
            {
                _timeToDeathBuilder[0] = ' ';
            }

            TextUtility.FillIntToStringBuilder(_timeToDeathBuilder, time, 1, 2, false, ' ');
            timeToDeath.SetText(_timeToDeathBuilder);
        }
    }
}
