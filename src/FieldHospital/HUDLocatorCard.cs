/*
 * Card in the staff lodging list for one resident human. AssignLocator stores the actor and fills
 * in the card's name, face sprite and job icon. The stored actor is the card's context until
 * disposal clears it.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDLocatorCard : HUDCard
    {
        private HUDStaffLodgingLocatorsSubview PatientsParent => this.CardParent as HUDStaffLodgingLocatorsSubview;

        public ActorHuman Locator { get; private set; }

        public override object Context => (object)this.Locator;

        public override void Initialize() => base.Initialize();

        protected override void OnDispose() => this.Locator = (ActorHuman)null;

        protected override void Update() => base.Update();

        public void AssignLocator(ActorHuman locator)
        {
            this.Locator = locator;
            this.cardName.SetText(locator.ToStringShort());
            this.cardBackground.sprite = locator.Face;
            // Reads the job through the Locator property set two lines above, so the assignment
            // must happen first.
            this.cardIcon.sprite = IconContainer.FindIcon(GameData.Units[this.Locator.Job].icon);
        }

        /// <summary>
        /// Returns false for every comparison, so this card never asks to be placed ahead of
        /// another.
        /// </summary>
        protected override bool ShouldBeBefore(HUDCard other) => false;

        protected override void OnInputPerformed(string id)
        {
        }
    }
}
