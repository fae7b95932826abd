/*
 * Drag handle for an admission patient card that works out where a dragged card would land and
 * commits the move on release. While dragging, Update asks GetHoverTarget for the box under the
 * pointer and a 1-based insertion position, moves the drop ghost in the hovered doctor row and
 * clears the ghost in every other row. GetHoverTarget resolves the hovered box, card or rest
 * marker to a box, and GetBoxTargetPos picks a slot by the nearest card along local x. OnDragStop
 * repeats that lookup, sets turnBack flags, reassigns or reorders the card, then clears ghosts and
 * label highlights. Static tutorial helpers write the mask read by
 * AdmissionPatientCardBox.CanAddCard.
 */
namespace FieldHospital
{
    using Base;
    using FSM;
    using UnityEngine;
    using static FieldHospital.AdmissionPatientCardBox;

    [RequireComponent(typeof(BoxCollider))]
    public class AdmissionPatientCardDrag : PatientCardDrag, IAutoPoolable
    {
        /// <summary>
        /// Shared by all instances as the int value of a CardBoxType, with -1 meaning no forced
        /// type.
        /// </summary>
        private static int _forcedBoxType;

        public AdmissionPatientCard PatientCard => Card as AdmissionPatientCard;
        public override int SelectionPriority => 15;

        private Vector3 MousePos
        {
            get
            {
                Vector3 realMousePos = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
                // Uses the card's own screen depth so that ScreenToWorldPoint places the pointer
                // in the card's plane.
                realMousePos.z = RTSCamera.GameCamera.WorldToScreenPoint(transform.position).z;
                return RTSCamera.GameCamera.ScreenToWorldPoint(realMousePos);
            }
        }

        public override void OnSelect()
        {
            // Evaluated before base.OnSelect runs, so the check sees the state from before the
            // selection.
            bool draggable = CanBeDragged();
            base.OnSelect();

            if (draggable)
            {
                PatientCard.SetStateAssigned();
                AdmissionTableManager.Instance.RefreshBoxLabelColors(true);
            }

            // Clicking a card that sits in the Pending box sends on_click feedback for its
            // patient.
            if (Card.CurrentBox is AdmissionPatientCardBox box && box.Type == CardBoxType.Pending)
            {
                Events.Gameplay.Wounded.OnFeedback.Invoke(Card.Patient, null, "on_click", false);
            }
        }

        protected override void OnSelectInitial()
        {
            PatientCard.SetSpecialOperationOFF();
            Card.Patient.SetParamModifier("DoctorToOperate", 0f);
        }

        protected override bool CanBeDragged()
        {
            return AdmissionTableManager.Instance.CardCanBeDragged(PatientCard);
        }

        protected override bool CanHover()
        {
            return true;
        }

        public override void OnDehover()
        {
            base.OnDehover();
        }

        protected override void Update()
        {
            base.Update();

            if (!IsDragged)
            {
                return;
            }

            DoctorRow possibleRow = null;
            // A ghost is shown only for a hovered doctor row that has a doctor.
            if (GetHoverTarget(out PatientCardBox hoverBox, out int targetPosition))
                if (hoverBox is DoctorRow _row)
                    possibleRow = _row.Doctor != null ? _row : null;

            foreach (DoctorRow row in AdmissionTableManager.Instance.LineupBoard.DoctorRows)
            {
                if (possibleRow != null && row == possibleRow)
                {
                    if (Card.CurrentBox == row)
                    {
                        // The ghost index is shifted down one from the drop position, and in the
                        // card's own row only when the card is not passed over by the target.
                        // Example: a 3-card row with the card at index 2 (thisPosition 3) and
                        // targetPosition 2 gives 3 >= 2 and 2 < 3, so the ghost goes to 1.
                        int thisPosition = row.Cards.IndexOf(Card) + 1;
                        if (thisPosition >= targetPosition && (thisPosition < row.Cards.Count || targetPosition < row.Cards.Count))
                            targetPosition--;
                    }
                    else targetPosition--;

                    row.MoveDragDropGhost(targetPosition);
                }
                else row.DisposeDragDropGhost();
            }
        }

        private bool GetHoverTarget(out PatientCardBox targetBox, out int targetPosition)
        {
            // Assumes player 0 is a PlayerHuman.
            WSUISelectable hover = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Selection.GetHover() as WSUISelectable;

            targetBox = null;
            targetPosition = 0;

            if (hover != null)
            {
                if (hover is PatientCardBox patientCardBox)
                {
                    if (patientCardBox is DoctorRow doctorRow)
                    {
                        targetPosition = GetBoxTargetPos(doctorRow, MousePos);
                    }

                    targetBox = patientCardBox;
                }

                // Over another card in a doctor row, a pointer right of that card's centre gives
                // index+1 and one left of it gives index+2; a card being operated always gives
                // index+2. If the dragged card sits earlier in the same row, the result drops by
                // one: dragged at index 0, hovered index 2 with the pointer on its left, 4 becomes
                // 3.
                if (hover is AdmissionPatientCardDrag patientCardDrag)
                {

                    targetBox = patientCardDrag.Card.CurrentBox;

                    if (targetBox is DoctorRow)
                    {
                        bool next = patientCardDrag.transform.InverseTransformPoint(MousePos).x > 0;
                        if (next && patientCardDrag.PatientCard.IsBeingOperated) next = false;

                        targetPosition = targetBox.Cards.IndexOf(patientCardDrag.Card) + 1;
                        if (!next) targetPosition++;

                        if (Card.CurrentBox == targetBox)
                        {
                            if (targetBox.Cards.IndexOf(Card) + 1 < targetPosition) targetPosition--;
                        }
                    }
                }
                else if (hover is DoctorRestMarker marker)
                {
                    targetBox = marker.Row;
                    targetPosition = GetBoxTargetPos(marker.Row, marker.transform.position);
                }
            }
            else
            {
                // With nothing hovered, the drop falls back to the table's selected box, and the
                // position stays 0.
                if (AdmissionTableManager.Instance.Selected is AdmissionPatientCardBox cardBox)
                {
                    targetBox = cardBox;
                }
            }

            return targetBox != null;
        }

        private int GetBoxTargetPos(AdmissionPatientCardBox box, Vector3 referencePos)
        {
            DoctorRow _doctorRow = box as DoctorRow;
            // A point at or past the doctor card's end x always maps to position 1.
            if (_doctorRow && referencePos.x >= _doctorRow.DoctorCardEndPosition.x)
                return 1;

            float xPosDiff = 0f;
            PatientCard closestCard = null;

            foreach (PatientCard card in box.Cards)
            {
                if (_doctorRow && !_doctorRow.IsCardVisible(card)) continue;

                float diff = card.transform.InverseTransformPoint(referencePos).x;

                // The dragged card is measured from its resting slot in the row, not from where it
                // is being dragged, and is skipped in boxes that are not doctor rows.
                if (card == Card)
                {
                    if (_doctorRow == null) continue;

                    float dift = _doctorRow.transform.InverseTransformPoint(referencePos).x;
                    float drift = _doctorRow.transform.InverseTransformPoint(_doctorRow.GetCardPosition(Card)).x;
                    diff = dift - drift;
                }

                if (closestCard == null || Mathf.Abs(diff) < Mathf.Abs(xPosDiff))
                {
                    xPosDiff = diff;
                    closestCard = card;
                }
            }

            // With no visible card to compare against, the target is one past the end.
            int targetPosition = box.Cards.Count + 1;

            if (closestCard)
            {
                targetPosition = box.Cards.IndexOf(closestCard) + 1;

                int thisPosition = box.Cards.IndexOf(Card) + 1;
                // When the dragged card comes from another box, thisPosition is 0. Example:
                // dropped left of that box's first card, 1 drops to 0 and is raised back to 1;
                // dropped right of it, 1 becomes 2.
                if (xPosDiff < 0 && targetPosition > thisPosition)
                    targetPosition--;

                if (Card.CurrentBox != box) targetPosition++;
            }

            return targetPosition;
        }

        protected override void OnDragStop()
        {
            base.OnDragStop();

            // The return value is ignored; a null hoverBox means nothing was found.
            GetHoverTarget(out PatientCardBox hoverBox, out int targetPosition);

            PatientCardBox prevBox = Card.CurrentBox;
            if (hoverBox)
            {
                if (hoverBox is DoctorRow doctorRow)
                {
                    PatientCard.Patient.SetParamModifier("temp_target_pos", targetPosition);
                    if (doctorRow.Cards.Count > 0)
                    {
                        // At position 0 the row's first card is flagged to turn back if it is
                        // being carried to operation; otherwise the dragged card is flagged if it
                        // is.
                        if (targetPosition == 0)
                        {
                            PatientCard recipient = doctorRow.Cards[0];
                            if (recipient.IsBeingCarriedToOperation)
                                recipient.Patient.SetParamModifier("turnBack", 1f);
                        }
                        else if(Card.IsBeingCarriedToOperation)
                        {
                            Card.Patient.SetParamModifier("turnBack", 1f);
                        }
                    }
                }

                // A move to another box is tried only when the box differs. If TryAssignBox
                // refuses, control falls through to the final branch, which restores the card
                // state to match the box it stayed in.
                if (hoverBox != prevBox && Card.TryAssignBox(hoverBox, false, true))
                {
                    OverrideTransform(new(), new());
                    if(Card.IsBeingCarriedToOperation) Card.Patient.SetParamModifier("turnBack", 1f);
                }
                else if (hoverBox == prevBox)
                {
                    // Released in its own box, a card in a doctor row is re-inserted by position
                    // and any other card is reset to unassigned. RefreshCardsList then runs on a
                    // box that still holds the card.
                    if (Card.CurrentBox is DoctorRow dRow)
                    {
                        dRow.InsertCardIntoRightPlace(Card);
                    }
                    else PatientCard.SetStateUnassigned();

                    Card.CurrentBox.RefreshCardsList();
                    OverrideTransform(new(), new());
                }
                else
                {
                    if (Card.CurrentBox is DoctorRow)
                    {
                        PatientCard.SetStateAssigned();
                    }
                    else PatientCard.SetStateUnassigned();
                }
            }
            else
            {
                // Released over nothing, the card keeps its box but is marked unassigned.
                PatientCard.SetStateUnassigned();
            }

            // A doctor row emptied by this drag shows its rest marker again.
            if (prevBox is DoctorRow previousRow && previousRow.Cards.Count == 0) 
                previousRow.UpdateDoctorRestMarker(true);

            foreach (DoctorRow row in AdmissionTableManager.Instance.LineupBoard.DoctorRows)
            {
                row.DisposeDragDropGhost();
            }

            AdmissionTableManager.Instance.RefreshBoxLabelColors(false);
        }

        public static void TutorialForceBoxType(CardBoxType type)
        {
            _forcedBoxType = (int)type;
            // Mask values are 6 (4+2), 3 (2+1) and 7 (4+2+1); bit 4 is the one CanAddCard checks
            // to block Denied.
            TutorialManager.SetTutorialValue("OperationDecisionBlock", type == CardBoxType.DoctorBox ? 6 : type == CardBoxType.Denied ? 3 : 7);
        }
        public static void TutorialResetForce()
        {
            _forcedBoxType = -1;
            TutorialManager.SetTutorialValue("OperationDecisionBlock", 0);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // The static is reset whenever any instance is destroyed, not only the one that set
            // it.
            _forcedBoxType = -1;
        }
    }
}
