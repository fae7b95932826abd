/*
 * Rotates a needle to show one metadata value of the first player, mapping minValue..maxValue onto
 * minAngle..maxAngle. The value is read again when the subscribed parameter changes and when the
 * component is enabled; enabling also rewarps the curved labels. Each read stops any running turn
 * and starts a coroutine that eases the needle toward the new angle.
 */
using Base;
using System.Collections;
using UnityEngine;

namespace FieldHospital
{
    public class HUDMetaDataIndicator : MonoBehaviour
    {
        [SerializeField] private int maxValue = 100;
        [SerializeField] private int minValue = -100;
        [SerializeField] private int maxAngle = 30;
        [SerializeField] private int minAngle = -30;
        [SerializeField] private RectTransform indicator = default;
        [SerializeField] private string metaParam = default;
        [SerializeField] private CurvedText[] curveTexts = default;

        private float angle;
        private PlayerAgent player;

        private void Awake()
        {
            Events.Player.State.OnMetaParamChange.Subscribe(metaParam, OnMetaParamChange);
        }

        private void OnEnable()
        {
            ApplyValue();

            foreach (var text in curveTexts) {
                text.WarpText();
            }
        }


        private void OnDestroy()
        {
            Events.Player.State.OnMetaParamChange.Unsubscribe(metaParam, OnMetaParamChange);
        }

        private void OnMetaParamChange(string param)
        {
            ApplyValue();
        }


        private void ApplyValue()
        {
            if (PlayersManager.PlayersCount == 0) {
                return;
            }

            if (player == null) {
                player = PlayersManager.GetPlayerAgent(0) as PlayerAgent;
            }

            // With the defaults, a value of 50 gives (50+100)/200 = 0.75, which Mathf.Lerp turns
            // into 15 degrees. Lerp clamps values outside the range to the end angles.
            float lerpValue = (float)(player.Metadata[metaParam] - minValue) / (maxValue - minValue);
            // No coroutine is started while the needle is inactive; OnEnable applies the value
            // again later.
            if (indicator.gameObject.activeInHierarchy) {
                StopAllCoroutines();
                StartCoroutine(ApplyValue(lerpValue));
            }
        }

        private IEnumerator ApplyValue(float lerpValue)
        {
            var endRot = Quaternion.Euler(0, 0, Mathf.Lerp(minAngle, maxAngle, lerpValue));
            while (indicator.rotation != endRot) {
                // Unscaled time keeps the needle moving while the game is paused. Each frame
                // closes part of the remaining gap until Unity's approximate quaternion equality
                // ends the loop.
                indicator.rotation = Quaternion.Slerp(indicator.rotation, endRot, Time.unscaledDeltaTime);
                yield return null;
            }
        }
    }
}
