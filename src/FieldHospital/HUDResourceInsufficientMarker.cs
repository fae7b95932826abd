/*
 * Shows or hides a set of markers depending on whether player 0 holds at least a set amount of one
 * resource. It re-evaluates on enable and on every change event for that resource.
 */
using UnityEngine;

namespace FieldHospital
{
    public class HUDResourceInsufficientMarker : MonoBehaviour
    {
        [SerializeField]
        private string resource;

        [SerializeField]
        private int sufficienceValue;

        [SerializeField]
        private GameObject[] markers;

        [SerializeField]
        private bool activeIfSufficient;

        private void OnEnable()
        {
            Events.Player.State.OnResourceChange.Subscribe(resource, Refresh);
            Refresh(resource);
        }

        private void OnDisable()
        {
            Events.Player.State.OnResourceChange.Unsubscribe(resource, Refresh);
        }

        private void Refresh(string resourceChanged)
        {
            // Does nothing when no player exists yet.
            if (Base.PlayersManager.PlayersCount == 0) return;

            var player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            // The changed-resource argument is not used; the configured resource is always the one
            // read. With activeIfSufficient false, the markers show only when the amount is below
            // sufficienceValue.
            var availablility = player.Resources[resource] >= sufficienceValue;
            for(int i = 0;i< markers.Length;i++)
                markers[i].SetActive(activeIfSufficient ? availablility : !availablility);
        }
    }
}
