/*
 * Holds the three text colours that HUDResourceInstance looks up among its parents.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HUDResourceColor : MonoBehaviour
    {
        public Color highAmountColor;
        public Color mediumAmountColor;
        public Color lowAmountColor;
    }
}
