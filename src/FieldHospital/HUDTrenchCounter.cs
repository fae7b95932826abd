/*
 * Shows how many of the first player's wounded lie in trenches. The count is redrawn on enable and
 * whenever an actor enters or leaves the holder of the building behind the parent view; language
 * changes recreate the text buffer.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDTrenchCounter : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text trenchCounter;
        [SerializeField]
        private HUDView parentBuildingView;

        private StringBuilder counterBuilder;

        private PlayerHuman player;
        /// <summary>
        /// Uses the parent view's building when the view is a HUDBuildingCommonView, otherwise the
        /// building of its SubParent.
        /// </summary>
        private ActorBuilding Building => parentBuildingView is HUDBuildingCommonView building ? building.Building : (parentBuildingView.SubParent as HUDBuildingCommonView).Building;

        private void OnEnable()
        {
            Base.Events.Generic.OnLanguageChanged += RefreshBuilders;
            Events.ActorsHolder.OnEnter += OnHolderStateChange;
            Events.ActorsHolder.OnLeave += OnHolderStateChange;
            if (counterBuilder == null)
            {
                RefreshBuilders();
            }
            RefreshAssignableSlots();
        }

        private void OnDisable()
        {
            Base.Events.Generic.OnLanguageChanged -= RefreshBuilders;
            Events.ActorsHolder.OnEnter -= OnHolderStateChange;
            Events.ActorsHolder.OnLeave -= OnHolderStateChange;
        }

        private void OnHolderStateChange(ActorHolder holder, ActorHuman actor)
        {
            // Ignores holder events from other buildings.
            if (Building == null || Building.Holder != holder) return;
            RefreshAssignableSlots();
        }

        private void RefreshBuilders()
        {
            counterBuilder = new StringBuilder("99");
        }

        private void RefreshAssignableSlots()
        {
            if (PlayersManager.PlayersCount <= 0)
                return;

            if (player == null)
                player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            int count = player.Actors.CountWoundedsInTrenches();

            // Writes the count over the "99" placeholder; indices 0 and 1 match its two
            // characters.
            TextUtility.FillIntToStringBuilder(counterBuilder, count, 0, 1);
            trenchCounter.SetText(counterBuilder);

        }


    }

}
