/*
 * Shows on a HUD text the total of the human player's actors across the listed jobs, coloured by
 * thresholds. The total is recomputed whenever an actor enters or leaves a holder. Start does one
 * initial refresh if players exist, and OnDestroy removes the handlers that Awake added.
 */
using System.Text;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDActorCounter : MonoBehaviour
    {
        [SerializeField] private string[] jobs;
        [SerializeField] private bool findWounded;
        [SerializeField] private TMP_Text counter;

        [Header("Colours")]
        [SerializeField] private int amountNone = 0;
        [SerializeField] private int amountLow;
        [SerializeField] private Color colourNone;
        [SerializeField] private Color colourLow;
        [SerializeField] private Color colourNormal;

        private StringBuilder builder;

        private void Awake()
        {
            Events.ActorsHolder.OnEnter += OnActorEnterHolder;
            // Leaving uses the same handler as entering, because either change can alter the
            // count.
            Events.ActorsHolder.OnLeave += OnActorEnterHolder;

            builder = new StringBuilder(3);
            builder.Append("999");
        }

        private void Start()
        {
            // Refresh reads the human player, so it is skipped while there are no players and
            // waits for the first holder event instead.
            if (Base.PlayersManager.PlayersCount > 0) Refresh();
        }

        private void OnDestroy()
        {
            Events.ActorsHolder.OnEnter -= OnActorEnterHolder;
            Events.ActorsHolder.OnLeave -= OnActorEnterHolder;
        }

        private void OnActorEnterHolder(ActorHolder holder, ActorHuman actor)
        {
            Refresh();
        }

        private void Refresh()
        {
            PlayerHuman player = Base.PlayersManager.GetPlayerAgent<PlayerHuman>(PlayerID.Human);

            int count = 0;
            foreach (string j in jobs)
            {
                // Counts are summed per entry, so a job listed twice is counted twice.
                count += player.Actors.CountActors(j, findWounded, false, true);
            }

            Base.TextUtility.FillIntToStringBuilder(builder, count, -1, -1, false, ' ');
            counter.color = GetColour(count);
            counter.SetText(builder);
        }

        private Color GetColour(int count)
        {
            Color col = colourNormal;
            // With amountNone 0 and amountLow 3, a count of 0 gives colourNone, 2 gives colourLow
            // and 5 gives colourNormal. If amountLow is not above amountNone, colourLow is never
            // used.
            if (count <= amountNone) col = colourNone;
            else if (count <= amountLow) col = colourLow;
            return col;
        }
    }
}
