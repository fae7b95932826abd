/*
 * Handles dragging of rehab patient cards. Selecting a card highlights the boxes it cannot enter,
 * and a card can be dragged only while it sits in the box that RehabTableManager has selected.
 * When the drag ends, the target is the hovered box, the box of a hovered card, or, when nothing
 * is hovered, the selected rehab box. The card moves only if TryAssignBox accepts it, and the
 * manager then clears the highlights and lays the cards out again.
 */
using Base;
using DG.Tweening;
using FMODUnity;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    [RequireComponent(typeof(BoxCollider))]
    public class RehabPatientCardDrag : PatientCardDrag, IAutoPoolable
    {
        public new RehabPatientCard PatientCard => Card as RehabPatientCard;

        public override void OnSelect()
        {
            base.OnSelect();
            MonoSingleton<RehabTableManager>.Instance.ToggleHighlightBlockedBoxes(true, PatientCard);
        }

        protected override void OnSelectInitial()
        {
        }

        protected override bool CanBeDragged()
        {
            return Card.CurrentBox == MonoSingleton<RehabTableManager>.Instance.Selected as PatientCardBox;
        }

        protected override bool CanHover()
        {
            return true;
        }

        public override void OnDehover()
        {
            base.OnDehover();
        }

        protected override void OnDragStop()
        {
            base.OnDragStop();

            var hover = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Selection.GetHover() as WSUISelectable;
            PatientCardBox newBox = null;
            var originalBox = Card.CurrentBox;

            if (hover != null)
            {
                MonoSingleton<RehabTableManager>.Instance.ToggleHighlightBlockedBoxes(false, PatientCard);
                if (hover is PatientCardBox box)
                {
                    newBox = box;
                }
                else if (hover is PatientCardDrag drag)
                {
                    newBox = drag.Card.CurrentBox;
                }
                // Dropping back onto the current box returns here, after the highlights are
                // cleared but without a layout refresh.
                if (newBox == Card.CurrentBox)
                    return;
            }
            else
            {
                if (MonoSingleton<RehabTableManager>.Instance.Selected is RehabPatientCardBox rehabBox)
                {
                    newBox = rehabBox;
                }
            }

            if (newBox && newBox != originalBox && Card.TryAssignBox(newBox))
            {
                // Resets the card's transform override after a successful move.
                OverrideTransform(default, default);
            }

            MonoSingleton<RehabTableManager>.Instance.ToggleHighlightBlockedBoxes(false, Card);
            MonoSingleton<RehabTableManager>.Instance.RefreshCardPositions();
        }
    }
}
