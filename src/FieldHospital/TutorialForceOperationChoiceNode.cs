/*
 * Sets the operation choice that the admission card drag tutorial forces, then ends at once. None
 * resets the force, and the other three values map to a card box type: Operate to DoctorBox, Deny
 * to Denied and Cancel to Pending.
 */
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class TutorialForceOperationChoiceNode : ActionNode
    {
        /// <summary>
        /// Read once from node data; a stored value outside 0 to 3 matches no case, so Begin only
        /// calls End.
        /// </summary>
        ForceType enumValue;

        public TutorialForceOperationChoiceNode(NodeData data) : base(data)
        {
            enumValue = (ForceType)data.GetInt("EnumValue");
        }

        public override void Begin()
        {
            base.Begin();

            switch (enumValue)
            {
                case ForceType.None:
                    AdmissionPatientCardDrag.TutorialResetForce();
                    break;
                case ForceType.Operate:
                    AdmissionPatientCardDrag.TutorialForceBoxType(AdmissionPatientCardBox.CardBoxType.DoctorBox);
                    break;
                case ForceType.Deny:
                    AdmissionPatientCardDrag.TutorialForceBoxType(AdmissionPatientCardBox.CardBoxType.Denied);
                    break;
                case ForceType.Cancel:
                    AdmissionPatientCardDrag.TutorialForceBoxType(AdmissionPatientCardBox.CardBoxType.Pending);
                    break;
            }

            End();
        }

        /// <summary>
        /// The order of this enum sets the stored ints: 0 is None and 3 is Cancel.
        /// </summary>
        enum ForceType
        {
            None, Operate, Deny, Cancel
        }

        static bool EditorOnly { get { return true; } }
    }
}
