/*
 * Building panel whose building key comes from a serialized field, with no extra detail text.
 */
using UnityEngine;

namespace FieldHospital
{
    public class CUIWorkersAssignmentGeneric : CUIWorkersAssignmentBuilding
    {
        [SerializeField] private string building;
        
        public override string Building => building;

        public override void RefreshDetails() {}
    }
}
