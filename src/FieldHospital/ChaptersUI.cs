using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    /// <summary>
    /// Chapter selection view. Level buttons are laid out in a near-square grid whose cell size is
    /// recomputed on every activation to fit the parent rect.
    /// </summary>
    public class ChaptersUI : HUDView
    {
        [SerializeField]
        private GridLayoutGroup buttonsParent;
        [SerializeField]
        private Vector2 baseButtonSize;
        [SerializeField]
        private GameObject customLevelButtonPrefab;
        [SerializeField]
        private UnlockableLevel[] unlockableLevels;

        private int xFit;
        private int yFit;
        private Canvas parentCanvas;

        public override void Awake()
        {
            base.Awake();
            parentCanvas = GetComponentInParent<Canvas>();
        }

        private void RefreshUnlockableButtons()
        {
            foreach (UnlockableLevel level in unlockableLevels)
            {
                // Every unlockable button uses the same condition: it is shown only while the
                // debug cheat value is above zero.
                bool unlocked = Base.DebugConsole.GetCheat("imtheonewhoknocks") > 0;
                level.button.gameObject.SetActive(unlocked);
            }
        }

        private void TryAddModButtons()
        {
            string mods = Path.Combine(Application.streamingAssetsPath, "Mods");
            // Mod buttons are created once. If any CustomLevelButton already exists, even an
            // inactive one, the view skips this so reactivating it adds no duplicates.
            if (!Directory.Exists(mods) || buttonsParent.GetComponentInChildren<CustomLevelButton>(true) != null)
            {
                return;
            }

            foreach (string mod in Directory.GetDirectories(mods))
            {
                GameObject button = Instantiate(customLevelButtonPrefab, buttonsParent.transform);
                button.GetComponent<HUDButton>().Initialize();
                button.GetComponent<CustomLevelButton>().AssignLevel(Path.GetFileName(mod));
            }
        }

        private void RefreshButtonsSizes()
        {
            RectTransform parentRect = buttonsParent.transform as RectTransform;
            // One spacing is added because N cells have only N-1 gaps, so each cell gets
            // available/N minus spacing. The world rect is divided by the canvas scale factor to
            // get canvas units.
            Vector2 available = Base.TransformExtensions.GetWorldRect(parentRect).size / parentCanvas.scaleFactor + buttonsParent.spacing;
            int buttonsCount = 0;
            foreach (Transform child in parentRect)
            {
                if (child.gameObject.activeSelf)
                {
                    buttonsCount++;
                }
            }
            // Example: 10 active buttons gives yFit = 3 rows and xFit = ceil(10/3) = 4 columns.
            yFit = (int)Mathf.Sqrt(buttonsCount);
            xFit = Mathf.CeilToInt((float)buttonsCount / yFit);
            float aspect = baseButtonSize.x / baseButtonSize.y;
            float width = available.x / xFit - buttonsParent.spacing.x;
            float height = available.y / yFit - buttonsParent.spacing.y;
            // One side is shrunk so the cell keeps the aspect ratio of baseButtonSize and still
            // fits both ways.
            if (width / height < aspect)
            {
                height = width / aspect;
            }
            else
            {
                width = height * aspect;
            }

            buttonsParent.cellSize = new Vector2(width, height);
        }

        private void RefreshButtonsNavigation()
        {
            // Only active buttons are collected, so the index order matches the row-major cells of
            // the grid with xFit columns.
            Button[] buttons = buttonsParent.GetComponentsInChildren<Button>();
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                int column = i % xFit;
                int row = i / xFit;
                Button leftButton = column > 0 ? buttons[i - 1] : null;
                Button upButton = row > 0 ? buttons[i - xFit] : null;
                LinkSelectables(button, leftButton, Base.Direction.Left, true);
                LinkSelectables(button, upButton, Base.Direction.Up, true);
                LinkSelectables(button, null, Base.Direction.Right, true);
                LinkSelectables(button, null, Base.Direction.Down, true);
            }
        }

        protected override void OnActivate()
        {
            RefreshButtons();
        }

        private void RefreshButtons()
        {
            RefreshUnlockableButtons();
            TryAddModButtons();
            RefreshButtonsSizes();
            RefreshButtonsNavigation();
        }

        protected override void PostActivate()
        {
            base.PostActivate();
            // This runs after OnActivate has done layout. It can show buttons that were hidden, so
            // navigation is rebuilt at the end.
            RefreshButtonsInteracability();
        }

        private void RefreshButtonsInteracability()
        {
            foreach (LevelButton levelButton in buttonsParent.GetComponentsInChildren<LevelButton>(true))
            {
                bool unlocked = MainMenu.IsChapterUnlocked(levelButton.Level);
                HUDButton hudButton = levelButton.GetComponent<HUDButton>();
                // Buttons are never hidden here. Locked buttons stay visible but get inactive
                // visuals and become non-interactable.
                if (unlocked && !hudButton.gameObject.activeSelf)
                {
                    hudButton.gameObject.SetActive(true);
                }

                hudButton.SetActivityVisuals(unlocked);
                hudButton.Button.interactable = unlocked;
            }

            RefreshButtonsNavigation();
        }

        protected override void OnDeactivate()
        {
        }

        protected override void OnRefresh()
        {
        }

        [Serializable]
        public struct UnlockableLevel
        {
            public HUDButton button;
            public string unlockRequirement;
        }
    }
}
