/*
 * Fills the custom levels view with one CustomLevelButton per subfolder of the Mods folder under
 * streaming assets, each time the view is activated.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class CustomLevelsUI : HUDView
    {
        [SerializeField]
        private GameObject customLevelButtonPrefab;
        [SerializeField]
        private Button exitButton;

        private MainMenu Main => SubParent as MainMenu;

        protected override void OnActivate()
        {
            InitializeButtons();
        }

        protected override void OnDeactivate()
        {
        }

        protected override void OnRefresh()
        {
        }

        private void InitializeButtons()
        {
            string mods = Path.Combine(Application.streamingAssetsPath, "Mods");
            // Returning when a button already exists stops repeated activations from adding
            // duplicates; a missing Mods folder leaves the view empty.
            if (!Directory.Exists(mods) || GetComponentInChildren<CustomLevelButton>(true) != null)
            {
                return;
            }

            foreach (string mod in Directory.GetDirectories(mods))
            {
                GameObject button = Instantiate(customLevelButtonPrefab, transform);
                // The HUD button is initialized before the level name is assigned; that name is
                // the folder's last path segment.
                button.GetComponent<HUDButton>().Initialize();
                button.GetComponent<CustomLevelButton>().AssignLevel(Path.GetFileName(mod));
            }
        }
    }
}
