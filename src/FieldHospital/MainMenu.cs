/*
 * Drives the main menu. Each frame it waits for a first input to close the splash screen, fills in
 * Steam user data once per activation, and eases the button shadows toward their target alpha.
 * Showing the buttons subview restarts a coroutine that queries each save slot in turn and picks
 * the newest one. It then loads that save's header to show the chapter and in-game date and to
 * enable Continue, and records chapter 2 and 3 unlock state from whether the previous chapter's
 * save exists. The _gettingSaveInfo and _saveInfo fields pass each asynchronous callback result
 * back to the waiting coroutine, so only one query may run at a time.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Base;
using Steamworks;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using FSM;
using System.IO;
using System.Diagnostics;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Debugger = Base.Debugger;

namespace FieldHospital
{
    public class MainMenu : HUDAutoView
    {
        [SerializeField] private ScriptableParentNode newGameNode;
        [SerializeField] private ScriptableParentNode loadChapterNode;
        [SerializeField] private HUDView buttonsParent;
        [SerializeField] private MenuButton[] buttons;
        [SerializeField] private HUDControllableElement continueButtonControllable;
        [SerializeField] private HUDControllableElement playButtonControllable;
        [SerializeField] private TMP_Text chapterName;
        [SerializeField] private TMP_Text inGameDate;
        [SerializeField] private Text userID;
        [SerializeField] private Text userIDScaleDummy;
        [SerializeField] private TMP_Text userLvl;
        [SerializeField] private Text userIDNoSave;
        [SerializeField] private Text userIDNoSaveScaleDummy;
        [SerializeField] private GameObject userIconParent;
        [SerializeField] private Image userImage;
        [SerializeField] private Image newsImage;
        [SerializeField] private MenuCameraManager menuCameraManager;
        [SerializeField] private GameObject moddingButton;
        [SerializeField] private GameObject quitButton;

        /// <summary>
        /// Slot name without extension, or empty while no save has been found.
        /// </summary>
        private string _mostRecentSaveFile;
        /// <summary>
        /// Set true before each GetSaveInfo request and cleared by OnGetFileSaveInfo; the
        /// coroutines wait on it frame by frame.
        /// </summary>
        private bool _gettingSaveInfo;
        private GameSave.SaveFileInfo _saveInfo;
        private Coroutine _continueInfoFinder;
        /// <summary>
        /// Latched by the first chapter, new game or continue click. Nothing shown resets it, so
        /// later clicks on this menu instance are ignored.
        /// </summary>
        private bool _anythingClicked;
        private bool _userNameSet;
        private bool _newsSet;
        /// <summary>
        /// Unscaled time before which Quit is ignored.
        /// </summary>
        private float _quitDelay;
        private Callback<DownloadItemResult_t> _downloadCall;
        private DownloadItemResult_t _download;
        private bool _downloadEnd;
        private bool _workshopSyncEnd;

        private List<string> _customLevels;

        public IEnumerable<string> CustomLevels => _customLevels;

        //Dictionary instead of bool are for chapters we could actually not have in here
        private static Dictionary<string, bool> _chapterUnlockState = new Dictionary<string, bool>();

        /// <summary>
        /// New game and Continue also require the buttons panel to be active; chapter loading
        /// checks only the latch.
        /// </summary>
        private bool CanClick => !_anythingClicked && buttonsParent.gameObject.activeSelf;

        /// <summary>
        /// Seconds of unscaled time that must pass before any input can close the intro.
        /// </summary>
        float _initialIntroSkipDelay = 0.4f;

        public override void Awake()
        {
            base.Awake();
            
            // Locked again on every Awake until CheckUnlockStatus records otherwise; because the
            // dictionary is static, the state outlives this instance.
            _chapterUnlockState["Chapter_2"] = false;
            _chapterUnlockState["Chapter_3"] = false;
            
            InitializePlayers();
        }

        private void InitializePlayers()
        {
            PlayerUI.CreateInstance();
        }

        private void Start()
        {
            
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            
            _userNameSet = false;
            // Clearing these makes the next Update fetch the Steam user data again.
            _newsSet = false;
            
            ResetButtonSelection();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            
            // Stops a save scan that is still running when the menu deactivates.
            if(_continueInfoFinder != null)
                StopCoroutine(_continueInfoFinder);
        }

        protected override void Update()
        {
            base.Update();

            ProcessFirstControllerCheck();
            
            TryRefreshPlatformData();

            ProcessButtonsMarking();
        }

        private void ProcessButtonsMarking()
        {
            foreach (var button in buttons)
            {
                var newColor = button.shadow.color;
                // The blend factor is 5·deltaTime; at 60 fps that is about 0.083, so each frame
                // closes about 8% of the gap to the target.
                newColor.a = Mathf.Lerp(newColor.a, button.currentShadow, (5f) * Time.deltaTime);
                
                button.shadow.color = newColor;
            }
        }
        
        public void ForceSelectButton(HUDButton button)
        {
            // A button that is not in the list is treated as index 0.
            var pickedIndex = 0;
            
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].button == button)
                {
                    pickedIndex = i;
                    break;
                }
            }
            
            for (int i = 0; i < buttons.Length; i++)
            {
                // The picked button and its direct neighbours keep their current target. Buttons
                // further away get 0.4 plus 0.1 for each step beyond the first: distance 2 gives
                // 0.4 and distance 3 gives 0.5.
                int dist = Mathf.Abs(pickedIndex - i);
                if (dist > 1)
                {
                    var betterButton = new MenuButton()
                    {
                        button = buttons[i].button,
                        shadow = buttons[i].shadow,
                        currentShadow = 0.4f + (dist - 1) * 0.1f
                    };

                    buttons[i] = betterButton;
                }
            }
        }

        /// <summary>
        /// Sets every target to zero, so all shadows fade out through ProcessButtonsMarking.
        /// </summary>
        public void ResetButtonSelection()
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                var resetedButton = new MenuButton()
                {
                    button = buttons[i].button,
                    shadow = buttons[i].shadow,
                    currentShadow = 0
                };

                buttons[i] = resetedButton;
            }
        }
        
        private void ProcessFirstControllerCheck()
        {
            // Once the intro has closed, no input is checked here any more.
            if (menuCameraManager.FirstInputPressed) return;

            // The delay counts down in unscaled time, so a 0.4 s window still passes while the
            // game is paused.
            if ((_initialIntroSkipDelay -= Time.unscaledDeltaTime) > 0)
            {
                return;
            }
            
            // A key or mouse button that is already held counts because isPressed is used; the
            // gamepad needs a fresh south-button press in this frame.
            if (Keyboard.current != null && Keyboard.current.anyKey.isPressed ||
                Mouse.current != null && (Mouse.current.leftButton.isPressed || Mouse.current.rightButton.isPressed))
            {
                menuCameraManager.CloseIntro();
            }
            if (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame)
            {
                menuCameraManager.CloseIntro();
            }
        }

        private void TryRefreshPlatformData()
        {
            // Keeps retrying each frame until Steam is initialized, then runs once per activation.
            if (global::SteamManager.Initialized && !_userNameSet)
            {
                var level = string.Format(GameData.Lang["level_steam"], SteamUser.GetPlayerSteamLevel().ToString());
	            
                SetUserData(SteamFriends.GetPersonaName(), level);
                userImage.gameObject.SetActive(true);

                userImage.sprite = SteamHelper.GetAvatarSprite();
                // The avatar is flipped vertically by its negative y scale.
                userImage.transform.localScale = new Vector3(1f, -1f, 1f);
                
                StartCoroutine(SteamHelper.GetNewsData());
                    
                _userNameSet = true;
            }
            
            // The modding button is forced hidden on every frame it is found active.
            if (moddingButton.activeSelf)
            {
                moddingButton.SetActive(false);
            }
        }

        private void DisablePlayerInformations()
        {
            SetUserData();
            
            userImage.gameObject.SetActive(false); 
        }

        private void SetUserData(string name = "", string level = "")
        {
            // The same name goes into all four labels, including the scale dummies.
            userIDNoSave.text = userIDNoSaveScaleDummy.text = userID.text = userIDScaleDummy.text = name;
            
            // An empty level hides the whole container of the level label.
            if (string.IsNullOrEmpty(level))
            {
                userLvl.transform.parent.gameObject.SetActive(false);
            }
            else
            {
                userLvl.transform.parent.gameObject.SetActive(true);
                userLvl.SetText(level);
            }

            // Rebuilding now lets the layout size itself to the new text in this same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(userID.transform.parent as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(userIDNoSave.transform.parent as RectTransform);
        }
        
        public override void ActivateSubView(int index, bool force = false)
        {
            base.ActivateSubView(index, force);

            // Only showing the buttons panel triggers the save refresh; index must be valid for
            // subViews.
            if (subViews[index] != buttonsParent)
            {
                return;
            }
            
            RefreshMostRecentSaveFile();
            
            if (PlayerAgentBase.GamepadInUse)
            {
                // When a gamepad is in use, Quit is ignored for one second after the panel opens.
                _quitDelay = Time.unscaledTime + 1f;
            }
        }

        public override void OnNavigate(InputAction.CallbackContext context)
        {
            // While the splash screen is up, navigation is dropped and the other handlers report
            // the input as handled, so the base view never receives it.
            if (menuCameraManager.SplashscreenOn)
            {
                return;
            }
            
            base.OnNavigate(context);
        }

        public override bool TryInvokeOnAction(InputAction.CallbackContext context)
        {
            if (menuCameraManager.SplashscreenOn)
            {
                return true;
            }
            
            return base.TryInvokeOnAction(context);
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (menuCameraManager.SplashscreenOn)
            {
                return true;
            }
            
            return base.TryInvokeInput(type, context);
        }

        public void RefreshMostRecentSaveFile()
        {
            // This stops every coroutine on this component, including a running scan and the Steam
            // news coroutine, not only _continueInfoFinder.
            StopAllCoroutines();
            
            //havent grabbed it yet
            _gettingSaveInfo = false;
            
            chapterName.SetText("");
            inGameDate.SetText("");
            
            // Continue stays hidden until OnRecentFileLoaded confirms an unlocked save.
            ToggleContinueButton(false);
            
            _continueInfoFinder = StartCoroutine(FindMostRecentSaveFile());
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            Base.PlayersManager.FlushPlayers();
        }

        public void LoadChapterButton(string chapter)
        {
            // Unlike CanClick, this does not require the buttons panel to be active.
            if (_anythingClicked)
            {
                return;
            }

            if (!IsChapterUnlocked(chapter))
            {
                return;
            }
            
            NodeThread node = global::FSM.NodeThread.GetThread();
            node.SetString("Chapter_to_load", chapter);
            
            // "Tutorial" uses its own scene; every other chapter loads the main scene.
            node.SetString("Scene_to_load",  chapter == "Tutorial" ? "war_hospital_tutorial" : "Field_Hospital_Main_Scene");

            node.FireThread(loadChapterNode.GetNode());
            _anythingClicked = true;
        }
        
        public static bool IsChapterUnlocked(string chapter)
        {
            // A positive cheat value unlocks every chapter.
            if(DebugConsole.GetCheat("imtheonewhoknocks") > 0)
                return true;
            
            // Chapters in the dictionary use the recorded state, Chapter_1 is always open, and any
            // other name depends on whether its DLC is installed.
            if (_chapterUnlockState.TryGetValue(chapter, out var unlocked))
            {
                return unlocked;
            }
            if(chapter == "Chapter_1")
            {
                return true;
            }
            return global::SteamManager.IsDLCInstalled(chapter);
        }

        public void NewGameButton()
        {
            if (!CanClick)
            {
                return;
            }

            newGameNode.BeginNode();
            _anythingClicked = true;
        }


        public void OnContinueButton()
        {
            if (!CanClick)
            {
                return;
            }
            
            // With no save found the click does nothing, and the latch stays clear.
            if (string.IsNullOrEmpty(_mostRecentSaveFile))
            {
                return;
            }
            
            GameSave.LoadGameState(_mostRecentSaveFile);
            _anythingClicked = true;
        }

        public void Quit()
        {
            if (Time.unscaledTime < _quitDelay)
            {
                return;
            }
            
            Application.Quit();
        }
        
        private void ToggleContinueButton(bool state)
        {
            // The Continue button's right-hand neighbour links back to it only while Continue is
            // shown, so gamepad navigation cannot land on a hidden button.
            var right = continueButtonControllable.Selectable.navigation.selectOnRight;
            var navigation = right.navigation;
            navigation.selectOnLeft = state ? continueButtonControllable.Selectable : null;
            right.navigation = navigation;
            
            continueButtonControllable.gameObject.SetActive(state);
        }
        
        private IEnumerator FindMostRecentSaveFile()
        {
            _mostRecentSaveFile = "";
            var allSaves = GameSave.GetSaveFiles();
            var slotsCount = allSaves.Length;
            // An early floor date, so any existing save's date compares as newer.
            var mostRecent = new System.DateTime(1000, 1, 1);
            
            for(int i = 0; i < slotsCount; ++i)
            {
                var slotName = i < allSaves.Length ? allSaves[i] : $"{GameSave.SaveStateFileName}{i+1}";

                slotName = Path.GetFileNameWithoutExtension(slotName);
                
                _gettingSaveInfo = true;
                // The callback fills _saveInfo, and the loop below yields until it has arrived.
                GameSave.GetSaveInfo(slotName, OnGetFileSaveInfo);
                
                while(_gettingSaveInfo)
                    yield return null;

                // Only a strictly newer date replaces the pick, so on equal dates the earlier slot
                // wins.
                if(_saveInfo.exists && mostRecent < _saveInfo.saveDate)
                {
                    mostRecent = _saveInfo.saveDate;
                    _mostRecentSaveFile = slotName;
                }
            }
            
            if(!string.IsNullOrEmpty(_mostRecentSaveFile))
                GameSave.Load(_mostRecentSaveFile, OnRecentFileLoaded);

            // Each chapter is unlocked when a save named after the chapter before it exists; the
            // checks run one after another because they share the same wait flag.
            yield return CheckUnlockStatus("Chapter_2", "Chapter_1");
            yield return CheckUnlockStatus("Chapter_3", "Chapter_2");
        }

        private IEnumerator CheckUnlockStatus(string chapter, string previousChapter)
        {
            _gettingSaveInfo = true;
            GameSave.GetSaveInfo(previousChapter, OnGetFileSaveInfo);
                
            while(_gettingSaveInfo)
                yield return null;
            
            // Overwrites the locked default set in Awake.
            _chapterUnlockState[chapter] = _saveInfo.exists;
        }

        public void OnModdingButton()
        {
            SceneManager.LoadScene("ScenarioCreator");
        }
        
        public void OnNewsButton()
        {
            if (!string.IsNullOrEmpty(SteamHelper.NewsLink))
            {
                Process.Start(SteamHelper.NewsLink);
            }
        }
        
        private void OnGetFileSaveInfo(GameSave.SaveFileInfo info)
        {
            _gettingSaveInfo = false;
            _saveInfo = info;
        }
        
        private void OnRecentFileLoaded(string rawData)
        {
            // Returns early if the header is missing or does not split into exactly two parts.
            string header = GameSave.GetSaveHeader(rawData);
            if(string.IsNullOrEmpty(header))
                return;
            string[] slatedTime = header.Split('#');
            
            //chapter_name#total_number_of_seconds
            if(slatedTime.Length != 2)
                return;
            
            // The first part is a localization key for the chapter name.
            chapterName.SetText(GameData.Lang[slatedTime[0]]);
            if(int.TryParse(slatedTime[1], out int totalSeconds))
            {
                string date = GameData.Lang["hud_timestamp"];
                int day = RealTimeUtility.GetDay(totalSeconds);
                int month = RealTimeUtility.GetMonth(totalSeconds);
                int year = RealTimeUtility.GetYear(totalSeconds, true);
                string monthString = month.ToString();
                
                // Only the month is zero-padded: month 3 becomes "03", while day 7 stays "7".
                if (monthString.Length == 1)
                {
                    monthString = "0" + monthString;
                }
                
                // The template's "dd", "mm" and "yyyy" tokens are replaced in that order; any
                // token missing from the template is simply left out.
                date = date.Replace("dd", day.ToString());
                date = date.Replace("mm", monthString);
                date = date.Replace("yyyy", year.ToString());
                
                inGameDate.SetText(date);
            }
            
            // A save from a chapter that is still locked shows its info but keeps Continue hidden.
            if (IsChapterUnlocked(slatedTime[0]))
            {
                ToggleContinueButton(true);
            }
        }

        /// <summary>
        /// One menu entry: the button, its shadow image, and the alpha that the shadow eases toward
        /// each frame.
        /// </summary>
        [System.Serializable]
        private struct MenuButton
        {
            public HUDButton button;
            public Image shadow;
            public float currentShadow;
        }
    }
}
