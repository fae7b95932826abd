/*
 * Card base for a single human: AssignHuman fills the name, job text, face and job icon, the human
 * serves as the card's context, and dispose clears it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public abstract class HUDCardPersonelBase : HUDCard
    {
        #region Callbacks
        public ActorHuman Human { get; private set; }
        #endregion

        #region Fields
        #pragma warning disable CS0649
        [SerializeField]
        private TMP_Text jobInfo;
        #pragma warning restore CS0649
        #endregion

        #region Properties
        public override object Context => Human;
        private HUDCardPersonelView PersonelParent => (HUDCardPersonelView)ParentView;
        #endregion

        #region Methods
        protected override void OnDispose()
        {
            Human = null;
        }

        /// <summary>
        /// human must not be null, since it is read before any check.
        /// </summary>
        public virtual void AssignHuman(ActorHuman human)
        {
            Human = human;
            cardName.SetText(human.ToStringShort());
            jobInfo.SetText(Base.GameData.Lang[Human.JobNoTier]);
            cardBackground.sprite = human.Face;

            cardIcon.sprite = IconContainer.FindIcon(Base.GameData.Units[Human.Job].icon);
        }

        /// <summary>
        /// Called when two cards share a state. A non-personnel other card always yields true.
        /// Otherwise the higher ListingPriority goes first, with a missing behaviour counting as 0,
        /// and equal priorities fall back to comparing short names, where the alphabetically
        /// earlier name returns true.
        /// </summary>
        protected override bool ShouldBeBefore(HUDCard other)
        {
            if (!(other is HUDCardPersonel otherPersonel))
                return true;

            var humanBehaviour = Human.CurrentBehaviour;
            var otherBehaviour = otherPersonel.Human.CurrentBehaviour;

            int priorityA = humanBehaviour == null ? 0 : humanBehaviour.ListingPriority;
            int priorityB = otherBehaviour == null ? 0 : otherBehaviour.ListingPriority;

            if (priorityA != priorityB)
            {
                return priorityA > priorityB;
            }
         
            return Human.ToStringShort().CompareTo(otherPersonel.Human.ToStringShort()) < 0;
        }
        #endregion
    }
}
