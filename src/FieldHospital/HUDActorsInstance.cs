/*
 * Shows the human player's actor total across the configured jobs in one text and the summed job
 * capacity in another, and switches between a low and a high amount marker. Actor spawn, job
 * change and dispose events recount the actors, and finished building upgrades recompute the
 * capacity. Both texts come from StringBuilders built once in Awake and rewritten in place. Start
 * waits for a player before the first refresh of both.
 */
using Base;
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDActorsInstance : MonoBehaviour
    {
        /// <summary>
        /// Job names whose actors and caps are summed; an empty array gives zero for both.
        /// </summary>
        [SerializeField] private string[] jobs;

        [SerializeField] private TMP_Text availableText;
        [SerializeField] private TMP_Text currentText;

        [SerializeField] private int lowAmountCount;
        [SerializeField] private GameObject highAmountInfo;
        [SerializeField] private GameObject lowAmountInfo;

        [SerializeField] private int maxValue;
        private StringBuilder availableBuilder;
        private int availableDigits;

        private StringBuilder currentBuilder;
        private int currentDigits;

        private void Awake()
        {
            Events.Actors.States.OnSpawn.Subscribe(OnActorStateChange);
            Events.Actors.States.OnJobChange.Subscribe(OnActorStateChange);
            Events.Actors.States.OnDispose.Subscribe(OnActorStateChange);
            Events.Building.Upgrade.OnFinish.Subscribe(OnBuildingChanged);

            // When maxValue is positive the current builder holds '(' then maxValue then ')', so
            // its digits start after index 0, which is why OnActorStateChange overwrites from
            // index 1.
            if(maxValue > 0)
            {
                currentDigits = MathUtility.CountDigits(maxValue);
                currentBuilder = new StringBuilder(currentDigits);
                currentBuilder.Append($"({maxValue})");
            }
            else
            {
                currentBuilder = new StringBuilder(5);
                currentBuilder.Append("(999)");
            }

            if (maxValue > 0)
            {
                availableDigits = MathUtility.CountDigits(maxValue);
                availableBuilder = new StringBuilder(availableDigits + 2);
                availableBuilder.Append($"{maxValue}");
            }
            else
            {
                availableBuilder = new StringBuilder(3);
                availableBuilder.Append("999");
            }
        }

        private IEnumerator Start()
        {
            // Events raised before any player exists leave the texts unset, so the first counts
            // are taken once PlayersCount becomes positive.
            yield return new WaitUntil(() => { return PlayersManager.PlayersCount > 0; });
            OnActorStateChange();
            OnBuildingChanged();
        }

        private void OnDestroy()
        {
            Events.Actors.States.OnSpawn.Unsubscribe(OnActorStateChange);
            Events.Actors.States.OnJobChange.Unsubscribe(OnActorStateChange);
            Events.Actors.States.OnDispose.Unsubscribe(OnActorStateChange);
            Events.Building.Upgrade.OnFinish.Unsubscribe(OnBuildingChanged);
        }

        private void OnBuildingChanged()
        {
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerHuman;
            if (!player)
                return;

            int currentCount = 0;
            foreach (string j in jobs)
            {
                // Each job's cap is cast to int before it is added, so any fractional part is
                // dropped per job.
                currentCount += (int)player.Actors.GetCurrentCap(j);
            }

            TextUtility.FillIntToStringBuilder(availableBuilder, currentCount, 0, availableDigits - 1, true, '0');
            if(availableText)
                availableText.SetText(availableBuilder);
        }

        /// <summary>
        /// The optional actor parameter lets this match the actor event signatures and also be
        /// called with no argument from Start; the actor itself is not used.
        /// </summary>
        private void OnActorStateChange(Actor actor = null)
        {
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerHuman;

            int count = 0;
            foreach (string j in jobs)
            {
                count += player.Actors.CountActors(j, false, false, true);
            }

            TextUtility.FillIntToStringBuilder(currentBuilder, count, 1, currentDigits, true, '0');
            if (currentText)
                currentText.SetText(currentBuilder);

            if (lowAmountInfo)
            {
                // Exactly one marker is active: with lowAmountCount 3, a count of 3 shows
                // lowAmountInfo and a count of 4 shows highAmountInfo.
                lowAmountInfo.SetActive(count <= lowAmountCount);
            }

            if (highAmountInfo)
            {
                highAmountInfo.SetActive(count > lowAmountCount);
            }
        }
    }
}
