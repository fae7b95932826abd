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
        }
    }
}
