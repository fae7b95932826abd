/*
 * Turns a dial to show the balance between two temp data numbers. It is refreshed only when the
 * change event for either parameter fires.
 */
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class HUDTempDataBalanceRotator : MonoBehaviour
    {
        [SerializeField] private RectTransform dial = default;
        [SerializeField] private Vector2 angleRange = default;
        [SerializeField] private string negativeParam = default;
        [SerializeField] private string positiveParam = default;

        private float angleTarget;

        private void Awake()
        {
            Base.Events.Generic.OnTempParamChange.Subscribe(negativeParam, OnMetaParamChange);
            Base.Events.Generic.OnTempParamChange.Subscribe(positiveParam, OnMetaParamChange);
        }

        private void OnDestroy()
        {
            Base.Events.Generic.OnTempParamChange.Unsubscribe(negativeParam, OnMetaParamChange);
            Base.Events.Generic.OnTempParamChange.Unsubscribe(positiveParam, OnMetaParamChange);
        }

        private void OnMetaParamChange(string param)
        {
            ApplyValue();
        }

        private void ApplyValue()
        {
            int negative = (int)TempData.GetNumber(negativeParam);
            int positive = (int)TempData.GetNumber(positiveParam);

            // When both are zero, the dial is not touched and keeps its last rotation.
            if (negative == positive && negative == 0) {
                angleTarget = 0;
                return;
            }

            int whole = negative + positive;
            // For example, negative 1 and positive 3 give (3-1)/4 = 0.5, mapped to 0.75, so the
            // angle sits three quarters of the way from angleRange.x to angleRange.y. If only
            // negative is nonzero, the angle is angleRange.x.
            float lerp = (float)(positive - negative) / whole;
            lerp = (lerp + 1) / 2; // (-1; 1) -> (0; 1)
            angleTarget = Mathf.Lerp(angleRange.x, angleRange.y, lerp);

            dial.localEulerAngles = new Vector3(0, 0, angleTarget);
        }
    }
}
