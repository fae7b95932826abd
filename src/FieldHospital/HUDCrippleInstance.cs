/*
 * Shows how many of the human player's people are disabled, counting actors with the "disability"
 * state plus a civilian count reported by its own event, and switches between a low and a high
 * amount marker. Healthy, disabled and spawn events trigger a recount, the civilian count is
 * cached from its event, and Start waits for a player before the first refresh.
 */
using Base;
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDCrippleInstance : MonoBehaviour
    {
        [SerializeField] private TMP_Text currentText;

        [SerializeField] private int lowAmountCount;
        [SerializeField] private GameObject highAmountInfo;
        [SerializeField] private GameObject lowAmountInfo;

        [SerializeField] private int maxValue;
        private StringBuilder currentBuilder;
        private int currentDigits;

        /// <summary>
        /// Last civilian count received; it is added to every recount, and a repeated value skips
        /// the recount.
        /// </summary>
        int civilianCount = 0;

        private void Awake()
        {
            Events.Actors.States.OnBecomeHealthy.Subscribe(OnActorStateChange);
            Events.Actors.States.OnBecomeDisabled.Subscribe(OnActorStateChange);
            Events.Actors.States.OnSpawn.Subscribe(OnActorStateChange);

            Events.Player.State.OnCiviliansCountChanged.Subscribe(CheckCivilianCount);

            if (maxValue > 0)
            {
                currentDigits = MathUtility.CountDigits(maxValue);
                currentBuilder = new StringBuilder(currentDigits);
                currentBuilder.Append($"{maxValue}");
            }
            else
            {
                currentBuilder = new StringBuilder(3);
                currentBuilder.Append("999");
            }
        }

        private IEnumerator Start()
        {
            yield return new WaitUntil(() => { return PlayersManager.PlayersCount > 0; });
            OnActorStateChange();
        }

        private void OnDestroy()
        {
            Events.Actors.States.OnBecomeHealthy.Unsubscribe(OnActorStateChange);
            Events.Actors.States.OnBecomeDisabled.Unsubscribe(OnActorStateChange);
            Events.Actors.States.OnSpawn.Unsubscribe(OnActorStateChange);
            Events.Player.State.OnCiviliansCountChanged.Unsubscribe(CheckCivilianCount);
        }

        private void CheckCivilianCount(int count)
        {
            if(count != civilianCount)
            {
                civilianCount = count;
                OnActorStateChange();
            }
        }

        private void OnActorStateChange(Actor actor = null)
        {
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerHuman;
            if (!player)
                return;

            int count = 0;
            count += player.Actors.CountActorsWithState("disability");
            count += civilianCount;

            // This builder has no parentheses, so the overwrite span runs from index 0 to
            // currentDigits - 1.
            TextUtility.FillIntToStringBuilder(currentBuilder, count, 0, currentDigits - 1, true, '0');
            if (currentText)
                currentText.SetText(currentBuilder);

            if (lowAmountInfo)
            {
                // The comparison is the reverse of the actor HUD: with lowAmountCount 5, a count
                // of 5 or more shows lowAmountInfo and 4 shows highAmountInfo.
                lowAmountInfo.SetActive(count >= lowAmountCount);
            }

            if (highAmountInfo)
            {
                highAmountInfo.SetActive(count < lowAmountCount);
            }
        }
    }
}
