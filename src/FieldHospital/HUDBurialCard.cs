/*
 * Card in the graveyard burial list for one dead human. AssignDead fills in the name and job. Each
 * Update shows burial progress only while the graveyard's loop behaviour is burying this card's
 * human. Selecting that card shows the engineer working in the graveyard. Sorting puts the card
 * being buried first and orders the rest by short name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;
using Base;
namespace FieldHospital
{
    public class HUDBurialCard : HUDCard
    {
        [SerializeField]
        private TMP_Text cardJob;
        [Header("Buried by")]
        [SerializeField]
        private GameObject buriedByParent;
        [SerializeField]
        private TMP_Text buriedByName;
        public ActorHuman Human { get; private set; }
        public override object Context => Human;
        /// <summary>
        /// Requires the parent view to be a HUDGraveyardBurialView.
        /// </summary>
        public ActorBuilding Graveyard => (ParentView as HUDGraveyardBurialView).Graveyard;
        /// <summary>
        /// Null whenever the graveyard runs a behaviour other than the burial loop, which is why
        /// Update, Select and ShouldBeBefore check it first.
        /// </summary>
        private AIBehaviourGraveyardLoop graveyardLoop => Graveyard.CurrentBehaviour as AIBehaviourGraveyardLoop;
        public ActorHuman Engineer => GetEngineer();
        public void AssignDead(ActorHuman human)
        {
            Human = human;
            cardName.SetText(human.ToStringShort());
            cardJob.SetText(GameData.Lang[human.JobNoTier]);
        }
        protected override void Update()
        {
            base.Update();
            if(graveyardLoop != null && graveyardLoop.CurrentlyBuried == Human)
            {
                ToggleProgress(true);
                // PromileProgress counts in thousandths, so 500 becomes 0.5 on the bar.
                SetProgress(graveyardLoop.PromileProgress/1000f, -1);
            }
            else
                ToggleProgress(false);
        }
        public override void Select(bool withMouse)
        {
            base.Select(withMouse);
            if (graveyardLoop == null || graveyardLoop.CurrentlyBuried != Human)
                return;
            if (Engineer == null)
                return;
            buriedByName.SetText(Engineer.ToStringShort());
            buriedByParent.SetActive(true);
        }
        private ActorHuman GetEngineer()
        {
            // Borrows a pooled list and returns it before leaving, keeping only the first engineer
            // in a worker slot. This runs on every read of Engineer.
            var humansInside = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            Graveyard.Holder.FetchActorsInsideWithJob("engineer", ref humansInside, SlotType.Worker, false);
            ActorHuman e = null;
            if(humansInside.Count > 0)
                e = humansInside[0];
            Base.ObjectPool.ReturnToGenericPool(humansInside);
            return e;
        }
        public override void Deselect()
        {
            base.Deselect();
            // Hidden on every deselect, since Select shows it only for the card being buried.
            buriedByParent.SetActive(false);
        }
        protected override void OnInputPerformed(string id) { }
        protected override void OnDispose() { }
        protected override bool ShouldBeBefore(HUDCard other)
        {
            var cast = other as HUDBurialCard;
            if (cast == null)
                return true;

            if(graveyardLoop != null && graveyardLoop.CurrentlyBuried == Human)
                return true;        

            return Human.ToStringShort().CompareTo(cast.Human.ToStringShort()) < 0;
        }
    }
}
