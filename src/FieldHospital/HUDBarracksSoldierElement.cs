/*
 * Barracks list row for one soldier, showing the actor's name and three stat sliders that Update
 * refills from the actor every frame.
 */
using System.Text;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using Base;

using static UnityEngine.Object;
using _System = System.Object;

namespace FieldHospital
{
    public class HUDBarracksSoldierElement : HUDScrollElementActor
    {
        [Header("Actor Details")]

        [SerializeField]
        private Image actorImage;
        [SerializeField]
        private Sprite[] actorPortraits;

        [SerializeField]
        private TMP_Text actorName;

        [SerializeField]
        private Slider[] statSliders;

        private StringBuilder builder;

        private ActorHuman human;

        private void Awake()
        {
            // Four-character buffer seeded with a percentage placeholder.
            builder = new StringBuilder(4);
            builder.Append("100%");
        }

        #region HUD Overrides

        private void Update()
        {
            RefreshActorState();
        }

        #endregion

        protected override void OnActorAssigned()
        {
            human = this.Actor as ActorHuman;

            actorName.SetText(human.ToStringShort());

            RefreshActorState();
        }

        private void RefreshActorState()
        {
            // Casts to float before dividing so the ratio is not truncated by integer division; 30
            // of 40 health gives 0.75.
            float healthFill = (float)human.Health / (float)human.HealthMax;
            statSliders[0].value = healthFill;

            float energyFill = (float)human.Health / (float)human.HealthMax;
            statSliders[1].value = energyFill;

            float moraleFill = (float)human.Health / (float)human.HealthMax;
            statSliders[2].value = moraleFill;
        }
    }
}
