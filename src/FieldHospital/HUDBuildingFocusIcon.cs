/*
 * Clicking the attached button plays a click sound and teleports the RTS camera to the human
 * player's building named by buildingName. The building is looked up lazily and cached, first from
 * Start and again on each click until it is found.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDBuildingFocusIcon : MonoBehaviour
    {
        private const string SFX = "UI_Click";

        [SerializeField] private string buildingName;

        private ActorBuilding building;
        private Button button;

        private void Awake()
        {
            button = GetComponent<Button>();
            button.onClick.AddListener(HandleIconPressed);
        }

        private void Start()
        {
            TryLoadBuilding();
        }

        private void OnDestroy()
        {
            if (button)
                button.onClick.RemoveListener(HandleIconPressed);
        }

        private void HandleIconPressed()
        {
            if (TryLoadBuilding())
            {
                SceneAudioManager.Play2DSound(SFX);
                RTSCamera.TeleportTo(building.transform.position, 0f, 0f, true);
            }

        }

        /// <summary>
        /// Queries only while no building is cached and a player exists; a failed lookup leaves the
        /// field empty so a later call tries again.
        /// </summary>
        private bool TryLoadBuilding()
        {
            if (!building && PlayersManager.PlayersCount > 0)
            {
                PlayerHuman hm = PlayersManager.GetPlayerAgent<PlayerHuman>(PlayerID.Human);
                building = hm.Actors.FindBuilding(buildingName, "", 0);
            }

            return building;
        }
    }
}
