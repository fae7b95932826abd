/*
 * Displays the human player's combined daily production of one resource across the global-map
 * depot buildings. The total is recomputed on enable once players exist, and once from Start after
 * waiting for the first player. It is written into a reused StringBuilder padded with spaces.
 */
using Base;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDDepotResourceInstance : MonoBehaviour
    {
        [SerializeField] private string resource;
        [SerializeField] private TMP_Text text;

        private StringBuilder builder;
        private int digits;

        private void Awake()
        {
            digits = MathUtility.CountDigits(99999);
            builder = new StringBuilder(digits);
            builder.Append("99999");
        }

        private IEnumerator Start()
        {
            yield return new WaitUntil(() => { return PlayersManager.PlayersCount > 0; });
            GetCurrentProduction();
        }

        private void OnEnable()
        {
            if (PlayersManager.PlayersCount <= 0)
                return;

            GetCurrentProduction();
        }

        private void GetCurrentProduction()
        {
            if (!gameObject.activeSelf)
                return;

            PlayerGameAgent player = PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerGameAgent;

            List<ActorBuilding> depots = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
            // Every returned building is checked; only those whose current behaviour is the
            // global-map depot behaviour contribute.
            player.Actors.GetAllBuildings(ref depots, "");

            double count = 0;
            foreach (ActorBuilding depot in depots)
            {
                if (depot.CurrentBehaviour is AIBehaviourGlobalMapDepot gm)
                {
                    // A resource name outside these six cases adds nothing, so the total stays
                    // zero.
                    switch (resource)
                    {
                        case "physical_medicine":count += gm.depotInfo.dailyPhysMed;break;
                        case "chemical_medicine":count += gm.depotInfo.dailyChemMed; break;
                        case "psychological_medicine":count += gm.depotInfo.dailyPsychMed; break;
                        case "food":count += gm.depotInfo.dailyFood; break;
                        case "freight":count += gm.depotInfo.dailyFreight; break;
                        case "alcohol":count += gm.depotInfo.dailyAlcohol; break;
                    }
                }
            }

            // The double sum is truncated to int, so a total of 12.9 displays as 12.
            TextUtility.FillIntToStringBuilder(builder, (int)count, 0, digits - 1, false, ' ');
            text.SetText(builder);
        }
    }
}
