/*
 * Shows one actor stat as a fill bar and a percentage text, sampling the stat as a whole-number
 * per-mille value. AssignActor must be called first. After that, Update polls every frame and
 * redraws only when the rounded per-mille value differs from the last one drawn. OnDisable clears
 * the actor, so polling stops until the next assignment.
 */
namespace FieldHospital
{
    using System.Text;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class HUDActorStatBlock : MonoBehaviour
    {
        [SerializeField] private TMP_Text percentValue;
        [SerializeField] private Image slider;
        [SerializeField] private ActorStatType stat;

        private ActorHuman actor;
        private StringBuilder builder;
        private int prevPromile;

        public void AssignActor(ActorHuman actor)
        {
            this.actor = actor;
            
            if (builder == null)
            {
                // The builder is created on the first assignment and reused for every later
                // redraw. The seeded "100%" text gives it four characters before the first fill.
                builder = new StringBuilder(4);
                builder.Append("100%");
            }

            RefreshValue();
        }

        private void RefreshValue()
        {
            // Example: a stat of 0.4567 becomes 457 per mille. That gives a fill of 0.457 and a
            // text value of RoundToInt(45.7) = 46.
            int promile = Mathf.RoundToInt(actor.GetStatPercent((int)stat) * 1000);

            prevPromile = promile;
            slider.fillAmount = (promile * 0.001f);
            Base.TextUtility.FillIntToStringBuilder(builder, Mathf.RoundToInt(promile * 0.1f), -1, 2, false, ' ');
            percentValue.SetText(builder);
        }

        private bool ShouldRefresh()
        {
            if (actor == null)
            {
                return false;
            }

            return Mathf.RoundToInt(actor.GetStatPercent((int)stat) * 1000) != prevPromile;
        }

        private void OnDisable()
        {
            actor = null;
        }

        private void Update()
        {
            if (!ShouldRefresh())
            {
                return;
            }

            RefreshValue();
        }
    }
}
