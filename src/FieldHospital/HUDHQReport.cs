/*
 * Chapter-end HQ report screen built on EndView. Initialize shows the next-level button only when
 * TempData holds a level to load, fills the chapter title and writes a two-line evaluation stamp.
 * When no next level is set, each enable opens subview 0, and Action does nothing. While the
 * credits are active they receive all input, and the base handlers never see it.
 */
using FMODUnity;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class HUDHQReport : EndView
    {
        [SerializeField] private ScriptableParentNode nextLevelSequence;
        [SerializeField] private GameObject nextLevelButton;
        [SerializeField] private TMP_Text chapterTitle;
        [SerializeField] private TMP_Text stamp;
        [SerializeField] private HUDCredits credits;

        /// <summary>
        /// Localization keys: the title template and the four stamp verdicts.
        /// </summary>
        private const string CHAPTER_TITLE = "ENDUI_Scenario_Finished";
        private const string EFFECTIVE = "ENDUI_eval_effective";
        private const string INEFFECTIVE = "ENDUI_eval_ineffective";
        private const string HUMANITARIAN = "ENDUI_eval_humanitarian";
        private const string RUTHLESS = "ENDUI_eval_ruthless";

        protected override bool ShouldActivateDefaultSubview => false;

        public override void Awake()
        {
            base.Awake();
            
            PlayerUI.CreateInstance();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            Base.PlayersManager.FlushPlayers();
        }

        public override void Initialize()
        {
            base.Initialize();

            // An empty or missing LevelToLoad hides the button; the same test also gates credits
            // and OnAction.
            nextLevelButton.SetActive(!string.IsNullOrEmpty(global::FSM.TempData.GetString("LevelToLoad")));
            
            PrepareTitle();
            PrepareStamp();
        }

        private void OnEnable()
        {
            // Runs on every enable, not only the first one, so credits reopen each time the view
            // is re-enabled without a next level.
            TryShowCredits();
        }

        private void PrepareTitle()
        {
            string txt = Base.GameData.Lang[CHAPTER_TITLE];
            string level = global::FSM.TempData.GetString("LastLevel");

            // A level name with no localization entry is shown as it is.
            if (!Base.GameData.Lang.TryGetValue(level, out var match))
            {
                match = level;
            }

            // The title template is expected to contain a "{0}" placeholder for the level name;
            // without one the title comes out unchanged.
            txt = txt.Replace("{0}", match);
            chapterTitle.SetText(txt);
        }
        
        private void PrepareStamp()
        {
            var saved = (int)global::FSM.TempData.GetNumber("sum_healed");
            var dead = (int)global::FSM.TempData.GetNumber("sum_deaths");
            // A zero count is replaced by 1, so the ratio never divides by zero. For example, 12
            // saved and 10 dead gives 1.2, which rates as effective; 0 saved and 0 dead gives 1/1
            // = 1, which rates as ineffective; 5 saved and 0 dead gives 5.
            var numbersRatio = (saved > 0 ? saved : 1.0f) /
                               (dead > 0 ? dead : 1.0f);

            var h_r = global::FSM.TempData.GetNumber("H_R");

            var stampText = Base.GameData.Lang[numbersRatio >= 1.2f ? EFFECTIVE : INEFFECTIVE];
            // An H_R value of zero or below reads as ruthless, and any positive value reads as
            // humanitarian. The humanitarian line is printed above the effectiveness line.
            var humanText = Base.GameData.Lang[h_r <= 0 ? RUTHLESS : HUMANITARIAN];
            
            stamp.SetText(humanText + "\n" + stampText);
        }

        private void TryShowCredits()
        {
            if (string.IsNullOrEmpty(global::FSM.TempData.GetString("LevelToLoad")))
            {
                ActivateSubView(0);
            }
        }
        
        public override void OnAction()
        {
            // Without a next level, Action is ignored.
            if (string.IsNullOrEmpty(global::FSM.TempData.GetString("LevelToLoad")))
            {
                return;
            }
            nextLevelSequence.BeginNode();
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            // Input is reported as handled whatever the credits do with it.
            if (credits.isActiveAndEnabled)
            {
                credits.TryInvokeInput(type, context);
                return true;
            }
            return base.TryInvokeInput(type, context);
        }
    }
}
