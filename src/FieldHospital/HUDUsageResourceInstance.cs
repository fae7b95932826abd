/*
 * Shows the total usage of one resource across the player's production buildings, optionally
 * scaled to a day. The sum is computed on start once a player exists and again each time the
 * object is re-enabled. It is not refreshed while the object stays enabled.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDUsageResourceInstance : MonoBehaviour
    {
        [SerializeField] private string resource;
        [SerializeField] private TMP_Text text;
        [SerializeField] private bool daily = false;
        private StringBuilder builder;
        private int digits;

        private void Awake()
        {
            // Sizes the buffer to the digit count of 9999 and pre-fills it, so later in-place
            // writes have positions to overwrite.
            digits = Base.MathUtility.CountDigits(9999);
            builder = new StringBuilder(digits);
            builder.Append("9999");
        }

        private IEnumerator Start()
        {
            // Start waits for the first player; before that, OnEnable skips the computation.
            yield return new WaitUntil(() => PlayersManager.PlayersCount > 0);

            GetCurrentProduction();
        }

        private void OnEnable()
        {
            if (PlayersManager.PlayersCount > 0)
            {
                GetCurrentProduction();
            }
        }

        private void GetCurrentProduction()
        {
            if (gameObject.activeSelf == false) return;
            PlayerGameAgent agent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            // The list is borrowed from a generic pool and handed back after the text is written.
            List<ActorBuilding> building = ObjectPool.GetFromGenericPool<List<ActorBuilding>>(); ;
            agent.Actors.GetAllBuildings(ref building);
            double amount = 0;
            foreach (var item in building)
            {
                if (item.CurrentBehaviour is AIBehaviourProductionBuilding production)
                {
                    Dictionary<string, double> creation = production.GetCreationUsage(resource);
                    if (creation == null) continue;
                    // Every value in the returned dictionary is added, whatever its key.
                    foreach (string creationResource in creation.Keys)
                    {
                        amount += creation[creationResource];
                    }
                }
            }
            // Multiplying by 24 turns the sum into a per-day figure, so 5 becomes 120.
            if (daily) amount *= 24;
            // The total is truncated to int before being written into positions 0 to digits - 1.
            builder.FillIntToStringBuilder((int)amount, 0, digits - 1);
            text.SetText(builder);
            ObjectPool.ReturnToGenericPool<List<ActorBuilding>>(building);
        }

    }
}
