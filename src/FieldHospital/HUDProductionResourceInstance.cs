/*
 * Displays how fast one named building of the first player creates a resource, read from its
 * production behaviour and multiplied by 24 when daily is set. The value is loaded once players
 * exist, which Start waits for, and again on every enable.
 */
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDProductionResourceInstance : MonoBehaviour
    {
        [SerializeField] private string building;
        [SerializeField] private string resource;
        [SerializeField] private TMP_Text text;

        [SerializeField] private bool daily = false;

        private StringBuilder builder;
        private int digits;

        private void Awake()
        {
            // The builder starts with a four-character placeholder, and the value is written
            // across positions 0 to digits - 1.
            digits = Base.MathUtility.CountDigits(9999);
            builder = new StringBuilder(digits);
            builder.Append("9999");
        }

        private IEnumerator Start()
        {
            yield return new WaitUntil(() => Base.PlayersManager.PlayersCount > 0);
            GetCurrentProduction();
        }

        private void OnEnable()
        {
            if (Base.PlayersManager.PlayersCount <= 0) {
                return;
            }

            GetCurrentProduction();
        }

        private void GetCurrentProduction()
        {
            if (!gameObject.activeSelf) {
                return;
            }

            var player = (Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent);

            // Returns without changing the text when the building is missing or its current
            // behaviour is not a production behaviour.
            var actor = (ActorBuilding)player.Actors.FindBuilding(building);
            if (actor == null) {
                return;
            }

            var behaviour = actor.CurrentBehaviour as AIBehaviourProductionBuilding;
            if (behaviour == null) {
                return;
            }

            // The value is truncated to an int before scaling; for example, 2.7 becomes 2, or 48
            // when daily.
            int value = (int)behaviour.GetCreationSpeed(resource);
            if (daily) {
                value *= 24;
            }

            Base.TextUtility.FillIntToStringBuilder(builder, value, 0, digits - 1);
            text.SetText(builder);
        }
    }
}
