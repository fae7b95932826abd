/*
 * A pooled HUD entry that shows one GameEventQuest: its name, description, remaining time, an icon
 * tinted by quest type, one row per objective and per fail condition, and two progress bars.
 * AssignQuest first clears any earlier binding through Dispose, then fills the visuals, takes the
 * rows from the object pool and subscribes to quest, trigger, minute and language events. Dispose
 * and OnDestroy unsubscribe the handlers and return the rows to the pool. Each minute, Refresh
 * counts the stored time down and, for plain quests, averages the row progress into the bars. A
 * separate QuestDummy rect, which the manager parents elsewhere, is resized to the open or closed
 * height so the surrounding layout reserves space for this entry.
 */
using System;
using System.Collections.Generic;
using Base;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace FieldHospital
{
    public class HUDQuest : MonoBehaviour, IAutoPoolable, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Hashed once and shared by both trigger handlers to play the pop animation.
        /// </summary>
        private static readonly int Pop = Animator.StringToHash("Pop");

        /// <summary>
        /// Height given to QuestDummy while the description is closed. When it is open, the height
        /// is openHeight plus the objectives background height, e.g. 100 + 60 = 160.
        /// </summary>
        [SerializeField] private float closedHeight = 80;
        [SerializeField] private float openHeight = 100;
        /// <summary>
        /// The four tints go to the title image and the icon background in AssignQuest. A plain
        /// Quest uses mainQuestColor only when MainQuest is set.
        /// </summary>
        [SerializeField] private Color mainQuestColor = new Color(66f, 103f, 183f, 1);
        [SerializeField] private Color scoutMissionQuestColor = new Color(66f, 103f, 183f, 1);
        [SerializeField] private Color scoutLocationQuestColor = new Color(66f, 103f, 183f, 1);
        [SerializeField] private Color scoutDepotQuestColor = new Color(66f, 103f, 183f, 1);
        
        
        [SerializeField] private Image questIcon;
        /// <summary>
        /// AssignQuest hides entries 0 and 1, so this array needs at least two entries.
        /// </summary>
        [SerializeField] private GameObject[] questOutcome;
        [SerializeField] protected HUDButton questLocationButton;
        [SerializeField] protected TMP_Text questTimeText;
        [SerializeField] protected TMP_Text questTimeHiddenText;
        [SerializeField] protected TMP_Text questNameText;
        [SerializeField] protected TextFormattable questDescriptionText;
        [SerializeField] protected Transform questObjectives;
        [SerializeField] protected GameObject questDescription;
        [SerializeField] protected GameObject questTitle;
        [SerializeField] protected RectTransform questObjectivesBg;
        [SerializeField] private Image questProgress;
        [SerializeField] private Image questFailProgress;
        [SerializeField] private Animator questAnimator;
        [SerializeField] private Image questTitleImage;
        [SerializeField] private Image questIconBack;
        
        /// <summary>
        /// The manager reparents this placeholder into its dummy list, and this class sets its
        /// size. Dispose moves it back under this element before pooling.
        /// </summary>
        public GameObject QuestDummy;
        
        [Space(20)]
        [Header("Sounds")]
        [SerializeField] private HUDControllableElement.ClickSound clickSound;
        [SerializeField] private string clickSoundCustom;
        [SerializeField] private HUDControllableElement.ClickSound hoverSound;
        [SerializeField] private string hoverSoundCustom;
        
        public HUDHoverSlide Slider;
        public GameEventQuest Quest { get; protected set; }
        public bool IsInitialized { get; private set; }
    
        private RectTransform _dummmyRectTransform;
        /// <summary>
        /// World position used for the camera jump. Vector3.zero means no location was resolved,
        /// and OnClick then skips the jump.
        /// </summary>
        private Vector3 _location;
        private List<HUDQuestObjective> _objectives;
        private List<HUDQuestObjective> _failConditions;
        /// <summary>
        /// Minutes left. Each Refresh takes one off before the bars and the timer are updated.
        /// </summary>
        private int _questTime;
        /// <summary>
        /// Set by OpenDescription so that Update repeats the layout rebuild and the dummy resize on
        /// later frames.
        /// </summary>
        private bool _queueRebuild;
        private bool _lastOpen;
        private RectTransform _rectTransform;
        /// <summary>
        /// True only when the assigned time is above zero. When false, the time texts are hidden
        /// and Refresh leaves the timer alone.
        /// </summary>
        private bool _showTime;
        /// <summary>
        /// The quest stored at assignment. Dispose(callback) compares against it and ignores
        /// requests meant for another quest.
        /// </summary>
        private ICommunicateCallback callback;
        private string _clickSound;
        private string _hoverSound;

        
        /// <summary>
        /// QuestDummy must be set in the inspector because its RectTransform is read here. The
        /// animator runs on unscaled time, so the pop still plays when the game time scale is zero.
        /// </summary>
        protected virtual void Awake()
        {
            _objectives = new List<HUDQuestObjective>();
            _failConditions = new List<HUDQuestObjective>();
            _rectTransform = GetComponent<RectTransform>();
            _dummmyRectTransform = QuestDummy.GetComponent<RectTransform>();
            _clickSound = HUDControllableElement.GetClickSoundAsString(clickSound);
            _hoverSound = HUDControllableElement.GetClickSoundAsString(hoverSound);
            IsInitialized = true;
            questAnimator.updateMode = AnimatorUpdateMode.UnscaledTime;
        }

        /// <summary>
        /// Does nothing when no quest is bound. Otherwise it drops the event handlers and hands the
        /// rows back to the pool.
        /// </summary>
        private void OnDestroy()
        {
            
            if(Quest == null)
                return;
            Events.Gameplay.Time.OnMinutePass.Unsubscribe(Refresh);
            Events.Gameplay.Quest.OnSuccess.Unsubscribe(Quest, OnSuccess);
            Events.Gameplay.Quest.OnFail.Unsubscribe(Quest, OnFail);
            foreach (var objective in _objectives)
            {
                Events.Gameplay.Quest.OnConditionsMet.Unsubscribe(objective.Trigger, OnObjectiveCompleted);
                ObjectPool.ReturnToPool(objective);
            }
            foreach (var condition in _failConditions)
            {
                Events.Gameplay.Quest.OnFailConditionsMet.Unsubscribe(condition.Trigger, OnFailConditionMet);
                ObjectPool.ReturnToPool(condition);
            }
            Quest = null;


        }

        /// <summary>
        /// Repeats OpenDescription's rebuild and resize, using the stored _lastOpen state. Rebuilds
        /// run from the dummy to the objectives background to its parent, and the sizes are read
        /// only afterwards, so the height uses the current background size.
        /// </summary>
        private void Update()
        {
            if(!_queueRebuild)
                return;
            
            _queueRebuild = true;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_dummmyRectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(questObjectivesBg);
            if(questObjectivesBg)
                LayoutRebuilder.ForceRebuildLayoutImmediate(questObjectivesBg.parent as RectTransform);
            // The width follows this element and the height depends on the state, e.g. closed
            // gives 80 and open with a 60-high background gives 160.
            _dummmyRectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, !_lastOpen ? closedHeight : openHeight + questObjectivesBg.sizeDelta.y);

        }

        /// <summary>
        /// Set by the pool through AssignPoolable. The manager passes it back to ObjectPool when
        /// removing this element.
        /// </summary>
        public PoolableObject Poolable { get; private set; }
        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        /// <summary>
        /// Dispose runs first so that a reused element drops the previous quest's handlers and
        /// rows. The callback is stored before Quest so that a later Dispose(callback) can match
        /// it. Quest is set after the rows exist, and the minute and language handlers are
        /// subscribed last, so Refresh and LanguageRefresh only ever see a fully built entry.
        /// </summary>
        public virtual void AssignQuest(GameEventQuest quest)
        {
            Dispose();
            
            callback = quest;
            SetQuestTime(quest.QuestTimer);
            SetQuestIcon(quest.Icon);

            // For example, a ScoutDepot quest gets scoutDepotQuestColor, while a non-main Quest,
            // ReturnToHospital and any other type get white.
            Color col = quest.QuestDataType switch
            {
                GameEventQuest.QuestType.Quest => quest.MainQuest ? mainQuestColor : Color.white,
                GameEventQuest.QuestType.ScoutMission => scoutMissionQuestColor,
                GameEventQuest.QuestType.ScoutLocation => scoutLocationQuestColor,
                GameEventQuest.QuestType.ScoutDepot => scoutDepotQuestColor,
                GameEventQuest.QuestType.ReturnToHospital => Color.white,
                _ => Color.white
            };
            questTitleImage.color = col;
            questIconBack.color = col;
            SetQuestText(quest);
            GetLocation(quest.Location);
            // A freshly assigned quest shows neither outcome marker.
            questOutcome[0].SetActive(false);
            questOutcome[1].SetActive(false);

            // One row per QuestTrigger, each listening for OnConditionsMet on its own trigger. The
            // local scale is reset because reparenting keeps the world scale, which can leave a
            // non-unit local scale.
            for (var i = 0; i < quest.QuestTriggers.Count; i++)
            {
                var objective = ObjectPool.GetFromPool("UI_QuestObjective").GetComponent<HUDQuestObjective>();
                var t = objective.transform;
                t.SetParent(questObjectives);
                t.localScale = Vector3.one;
                objective.gameObject.SetActive(true);
                objective.AssignObjective(quest.QuestTriggers[i]);
                Events.Gameplay.Quest.OnConditionsMet.Subscribe(quest.QuestTriggers[i], OnObjectiveCompleted);
                _objectives.Add(objective);
            }
            // Fail-condition rows are built the same way from the UI_QuestFailCondition pool and
            // listen for OnFailConditionsMet.
            for (var i = 0; i < quest.FailTriggers.Count; i++)
            {
                var failCondition = ObjectPool.GetFromPool("UI_QuestFailCondition").GetComponent<HUDQuestObjective>();
                failCondition.transform.SetParent(questObjectives);
                failCondition.gameObject.SetActive(true);
                failCondition.AssignObjective(quest.FailTriggers[i]);
                Events.Gameplay.Quest.OnFailConditionsMet.Subscribe(quest.FailTriggers[i], OnFailConditionMet);
                _failConditions.Add(failCondition);
            }
            
            questProgress.fillAmount = 0;
            questFailProgress.fillAmount = 0;
            Quest = quest;

            // Tasks get no success or fail handlers, so this element never removes itself when a
            // task fails. Dispose checks IsTask in the same way, so subscribing and unsubscribing
            // stay paired.
            if(!quest.IsTask)
            {
                Events.Gameplay.Quest.OnSuccess.Subscribe(quest, OnSuccess);
                Events.Gameplay.Quest.OnFail.Subscribe(quest, OnFail);
            }
            Events.Gameplay.Time.OnMinutePass.Subscribe(Refresh);
            Base.Events.Generic.OnLanguageChanged.Subscribe(LanguageRefresh);
            
            
            
            // Opening at the end sizes the dummy for the new rows. The manager's AddQuest then
            // closes the entry again through OpenTitle(false).
            OpenDescription(true);
        }
        
        /// <summary>
        /// Times are in minutes, and 1440 is the minutes in a day. From 1440 upward the day flag is
        /// passed as true, e.g. true for 2880 and false for 90. A time of zero or less hides both
        /// texts.
        /// </summary>
        protected void SetQuestTime(int questTime)
        {
            _questTime = questTime;
            _showTime = _questTime > 0;
            RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(questTimeText, _questTime, _questTime >= 1440, 1440);
            RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(questTimeHiddenText, _questTime, _questTime >= 1440, 1440);
            questTimeText         .gameObject.SetActive(_showTime);
            questTimeHiddenText   .gameObject.SetActive(_showTime);
        }

        /// <summary>
        /// A null icon leaves whatever sprite is already shown.
        /// </summary>
        protected void SetQuestIcon(Sprite icon)
        {
            if (icon != null)
            {
                questIcon.sprite = icon;
            }
        }
        

        /// <summary>
        /// Opening plays the hover sound: the FMOD path in hoverSoundCustom when set, otherwise the
        /// mapped built-in sound if it isn't empty. Closing is silent. The dummy is resized at once
        /// and Update is queued to repeat the resize. The manager calls this on every element when
        /// the selection changes, so only the selected one opens.
        /// </summary>
        public void OpenDescription(bool isOpen)
        {
            if(isOpen)
            {
                if (string.IsNullOrEmpty(hoverSoundCustom))
                {
                    if (!string.IsNullOrEmpty(_hoverSound))
                    {
                        SceneAudioManager.Play2DSound(_hoverSound);
                    }
                }
                else
                {
                    RuntimeManager.PlayOneShot(hoverSoundCustom);
                }
            }
            
            if (questDescription != null)
            {
                questDescription.SetActive(isOpen);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(_dummmyRectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(questObjectivesBg);
            if(questObjectivesBg)
                LayoutRebuilder.ForceRebuildLayoutImmediate(questObjectivesBg.parent as RectTransform);
            _dummmyRectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, !isOpen ? closedHeight : openHeight + questObjectivesBg.sizeDelta.y);
            _queueRebuild = true;
            _lastOpen = isOpen;

        }

        /// <summary>
        /// Closing the title also closes the description, but opening it leaves the description as
        /// it is. The manager registers this method as the hover slider's state callback.
        /// </summary>
        public void OpenTitle(bool isOpen)
        {
            if(!isOpen)
                OpenDescription(false);
            questTitle.gameObject.SetActive(isOpen);
        }

        /// <summary>
        /// Looks first for a building of player 0 whose GameObject name equals the location string,
        /// then falls back to EventPosition.GetPoint. A zero result counts as not found, so a
        /// target at the world origin hides the button. A found location does not show the button
        /// here; SetQuestText does that beforehand.
        /// </summary>
        protected void GetLocation(string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                _location = Vector3.zero;
                questLocationButton.gameObject.SetActive(false);
                return;
            }
            
            Vector3 findLocation = Vector3.zero;
            PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            var buildings = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
            player.Actors.GetAllBuildings(ref buildings);
            for (int b = 0; b < buildings.Count; b++)
            {
                if (buildings[b].name == location)
                {
                    findLocation = buildings[b].transform.position;
                    break;
                }
            }

            if(findLocation == Vector3.zero)
            {
                findLocation = EventPosition.GetPoint(location);
            }
            
            
            
            if (findLocation != Vector3.zero)
            {
                _location = findLocation;
                
            }
            else
            {
                questLocationButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs on every minute pass and on quest success. For plain quests the bar is the mean row
        /// progress, e.g. rows at 1, 0.5 and 0 give 0.5. The fail bar stays at 0 when there are no
        /// fail conditions, which also avoids dividing by zero.
        /// </summary>
        protected void Refresh()
        {
            _questTime--;
            
            if(Quest.QuestDataType == GameEventQuest.QuestType.Quest)
            {
                var progress = 0f;
                foreach (var objective in _objectives)
                {
                    progress += objective.Progress;
                }
                progress /= _objectives.Count;
                questProgress.fillAmount = progress;
                var progressFail = 0f;
                if (_failConditions.Count > 0)
                {
                    foreach (var objective in _failConditions)
                    {
                        progressFail += objective.Progress;
                    }
                    progressFail /= _failConditions.Count;
                }

                questFailProgress.fillAmount = progressFail;
            }

            if(!_showTime)
                return;
            
            // The timer text stops updating once the countdown drops below zero.
            if (_questTime >= 0)
            {
                RefreshTimer(_questTime);

            }
            
        }
        
        /// <summary>
        /// Re-reads the localized name and description for the bound quest after a language switch.
        /// </summary>
        private void LanguageRefresh()
        {
            if(Quest != null)
                SetQuestText(Quest);
        }

        
        
        /// <summary>
        /// If the name key isn't found, the raw QuestName is shown and any prefix is dropped. A
        /// localized prefix therefore appears only together with a localized name, joined by a
        /// space.
        /// </summary>
        private void SetQuestText(GameEventQuest quest)
        {
            //Title
            var text = "";
            var hasKey = !string.IsNullOrEmpty(quest.QuestName) && GameData.Lang.TryGetValue(quest.QuestName, out text);
            if (!string.IsNullOrEmpty(quest.QuestNamePrefix) && GameData.Lang.TryGetValue(quest.QuestNamePrefix, out var prefix))
            {
                text = prefix + " " + text;
            }
            questNameText.SetText(hasKey ? text : quest.QuestName);
            
            //Description
            text = "";
            hasKey = !string.IsNullOrEmpty(quest.DescriptionLockit) && GameData.Lang.TryGetValue(quest.QuestDataType == GameEventQuest.QuestType.ReturnToHospital ? "" : quest.DescriptionLockit, out text) ;
            // The description is empty for Quest and ReturnToHospital types and when
            // DescriptionLockit is empty. Otherwise it is the localized text, or the key itself
            // when that has no entry.
            questDescriptionText.SetText(quest.QuestDataType == GameEventQuest.QuestType.Quest ||
                                         quest.QuestDataType == GameEventQuest.QuestType.ReturnToHospital || string.IsNullOrEmpty(quest.DescriptionLockit) ? "" : hasKey ? text : quest.DescriptionLockit);
            
            // Shown whenever a location string exists. GetLocation hides it again if the location
            // cannot be resolved.
            questLocationButton.gameObject.SetActive(!string.IsNullOrEmpty(quest.Location));
            GetLocation(quest.Location);
        }

        /// <summary>
        /// Changes only the displayed text, not _questTime. The manager's RefreshQuestTimer uses it
        /// to push an outside time.
        /// </summary>
        public void RefreshTimer(int time)
        {
            RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(questTimeText, time, time >= 1440, 1440);
            RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(questTimeHiddenText, time, time >= 1440, 1440);
        }

        public void ShowLocation()
        {
            RTSCamera.TeleportTo(_location);
        }

        /// <summary>
        /// Plain quests open the quest view and play the click sound, with the same custom-first
        /// order as the hover sound. Other types silently jump the camera, but only to a resolved
        /// location. The manager's OnAction calls this for the selected entry.
        /// </summary>
        public void OnClick()
        {
            if (Quest.QuestDataType == GameEventQuest.QuestType.Quest)
            {
                //Open new Quest view
                Events.Gameplay.Quest.OnShowQuestHUD.Invoke(Quest);
                if (string.IsNullOrEmpty(clickSoundCustom))
                {
                    if (!string.IsNullOrEmpty(_clickSound))
                    {
                        SceneAudioManager.Play2DSound(_clickSound);
                    }
                }
                else
                {
                    RuntimeManager.PlayOneShot(clickSoundCustom);
                }
            }
            else
            {
                if (_location != Vector3.zero)
                    ShowLocation();
            }
        }

        
        /// <summary>
        /// Only refreshes the bars and the timer; the entry stays until the manager removes it.
        /// </summary>
        private void OnSuccess(GameEventQuest quest)
        {
            Refresh();
        }
        
        /// <summary>
        /// Pops only when the completed trigger belongs to one of this entry's rows. The break
        /// keeps it to one pop even if a trigger appears twice.
        /// </summary>
        private void OnObjectiveCompleted(GameEventTrigger objective)
        {
            foreach (var o in _objectives)
            {
                if (o.Trigger == objective)
                {
                    if (questAnimator != null)
                    {
                        questAnimator.SetTrigger(Pop);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Same rule as OnObjectiveCompleted, applied to the fail-condition rows.
        /// </summary>
        private void OnFailConditionMet(GameEventTrigger objective)
        {
            foreach (var o in _failConditions)
            {
                if (o.Trigger == objective)
                {
                    if (questAnimator != null)
                    {
                        questAnimator.SetTrigger(Pop);
                    }
                    break;
                }
            }
        }
        
        /// <summary>
        /// Asks the manager to remove this entry, which calls Dispose and returns it to the pool.
        /// </summary>
        private void OnFail(GameEventQuest quest)
        {
            MonoSingleton<HUDQuestManager>.Instance.DisposeQuest(this);
        }

        /// <summary>
        /// With an argument it acts only when that argument equals the stored callback, and with
        /// none it clears whatever is bound. An unbound element returns at once, so a second call
        /// does nothing. The handlers are removed before Quest is nulled because Quest is the
        /// subscription key.
        /// </summary>
        public void Dispose(ICommunicateCallback callback = null)
        {
            if ((callback != null && !this.callback.Equals(callback)) || Quest == null)
                return;
            QuestDummy.transform.SetParent(transform);
            QuestDummy.transform.LocalReset();
            if(!Quest.IsTask)
            {
                Events.Gameplay.Quest.OnSuccess.Unsubscribe(Quest, OnSuccess);
                Events.Gameplay.Quest.OnFail.Unsubscribe(Quest, OnFail);
            }
            Events.Gameplay.Time.OnMinutePass.Unsubscribe(Refresh);
            Base.Events.Generic.OnLanguageChanged.Unsubscribe(LanguageRefresh);

            Quest = null;

            //Dispose objectives
            for (int i = 0; i < _objectives.Count; i++)
            {
                _objectives[i].Dispose();
                ObjectPool.ReturnToPool(_objectives[i].Poolable);
            }
            _objectives.Clear();
            for (int i = 0; i < _failConditions.Count; i++)
            {
                _failConditions[i].Dispose();
                ObjectPool.ReturnToPool(_failConditions[i].Poolable);
            }
            _failConditions.Clear();
        }

        
        #region 30Mar2022

        /// <summary>
        /// Ignored while a HUDView is open. Otherwise it opens the title and description and slides
        /// the shared panel in.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if(HUDView.Current != null)
                return;
            OpenTitle(true);
            OpenDescription(true);
            Slider.ToggleSlide(true);
        }
        

        /// <summary>
        /// Not gated by HUDView. Closing the title also closes the description.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            OpenTitle(false);
            Slider.ToggleSlide(false);
        }
        

        #endregion



    }
}
