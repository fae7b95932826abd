/*
 * A modal quest popup that queues quest announcements, previews and success notices and shows them
 * one at a time. Quest events subscribed in Initialize enqueue requests, and TryShowQuestView
 * dequeues one only while this view isn't current, so PostDeactivate opens the next. New and
 * succeeded quests are also pushed onto stacks that OnDeactivate hands to HUDQuestManager to add
 * or dispose. While current, the view pauses game speed and blocks camera panning and rotation,
 * restoring the earlier camera flags afterwards.
 */
using System;
using System.Collections.Generic;
using Base;
using static FieldHospital.Events;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using TMPro;

namespace FieldHospital
{
    public class HUDQuestView : HUDView
    {
        [SerializeField] private TMP_Text questHeader = null;
        [SerializeField] private Image characterArt = null;

        /// <summary>
        /// Quests shown as new or as succeeded since the last deactivation; ShowNewQuest also
        /// checks them so a quest in the current batch isn't announced twice.
        /// </summary>
        private Stack<GameEventQuest> _questsToAdd;
        private Stack<GameEventQuest> _questsToRemove;

        private bool _wasPanningBlocked;
        private bool _wasRotationBlocked;

        enum ViewRequestType
        {
            NewQuest,
            PreviewQuest,
            PostQuest
        };

        /// <summary>
        /// Pending requests in arrival order, each pairing a quest with how it should be shown.
        /// </summary>
        private Queue<KeyValuePair<GameEventQuest, ViewRequestType>> _queuedToShow = new Queue<KeyValuePair<GameEventQuest, ViewRequestType>>();

        /// <summary>
        /// Sub-view 0 is the summary and 1 the success panel; ShowQuestView activates the matching
        /// index before calling AssignQuest on it.
        /// </summary>
        public HUDQuestSummaryView QuestSummaryView => GetSubView(0) as HUDQuestSummaryView;
        public HUDQuestSuccessView QuestSuccessView => GetSubView(1) as HUDQuestSuccessView;

        protected override bool RememberCaller { get { return true; } }
        protected override bool AllowDeactivateWithBackButton { get { return false; } }
        public override bool BlocksRadials { get { return true; } }
        public override bool BlocksDPadRadials { get { return true; } }

        public override void Initialize()
        {
            base.Initialize();
            _questsToAdd = new Stack<GameEventQuest>();
            _questsToRemove = new Stack<GameEventQuest>();
            Gameplay.Quest.OnCommunicateStart += ShowNewQuest;
            Gameplay.Quest.OnSuccess += ShowQuestSuccess;
            Gameplay.Quest.OnShowQuestHUD += ShowQuest;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Gameplay.Quest.OnCommunicateStart -= ShowNewQuest;
            Gameplay.Quest.OnSuccess -= ShowQuestSuccess;
            Gameplay.Quest.OnShowQuestHUD -= ShowQuest;
        }

        protected override void PostDeactivate()
        {
            base.PostDeactivate();
            // After the close event and fade, the next queued request is tried, so queued popups
            // open one after another.
            Gameplay.Quest.OnCloseQuestHUD.Invoke();
            Base.Events.Generic.UI.OnFadeUIOff.Invoke(gameObject);
            TryShowQuestView();
        }

        public void ShowNewQuest(ICommunicateCallback communicateCallback)
        {
            if (!(communicateCallback is GameEventQuest quest))
            {
                return;
            }

            if (_questsToAdd.Contains(quest) || _questsToRemove.Contains(quest))
            {
                return;
            }

            _queuedToShow.Enqueue(new KeyValuePair<GameEventQuest, ViewRequestType>(quest, ViewRequestType.NewQuest));
            TryShowQuestView();
        }

        public void ShowQuest(GameEventQuest quest)
        {
            // Hidden quests are never queued for a preview or a success notice.
            if (quest.Hidden)
            {
                return;
            }

            _queuedToShow.Enqueue(new KeyValuePair<GameEventQuest, ViewRequestType>(quest, ViewRequestType.PreviewQuest));
            TryShowQuestView();
        }

        public void ShowQuestSuccess(GameEventQuest quest)
        {
            if (quest.Hidden)
            {
                return;
            }

            _queuedToShow.Enqueue(new KeyValuePair<GameEventQuest, ViewRequestType>(quest, ViewRequestType.PostQuest));
            TryShowQuestView();
        }

        private void TryShowQuestView()
        {
            // While the popup is showing, the request stays queued and PostDeactivate picks it up.
            if(Current == this)
            {
                return;
            }

            if(_queuedToShow.Count == 0)
            {
                return;
            }

            var pair = _queuedToShow.Dequeue();

            GameEventQuest quest = pair.Key;            

            // Previews are not pushed, so closing one sends nothing to HUDQuestManager.
            if (pair.Value == ViewRequestType.NewQuest)
            {
                _questsToAdd.Push(quest);
            }
            else if (pair.Value == ViewRequestType.PostQuest)
            {
                _questsToRemove.Push(quest);
            }

            ShowQuestView(quest, pair.Value);
        }

        private void ShowQuestView(GameEventQuest quest, ViewRequestType viewType)
        {

            if (string.IsNullOrEmpty(quest.QuestNamePrefix))
            {
                questHeader.SetText(GameData.Lang[quest.QuestName], true);
            }
            else
            {
                questHeader.SetText(GameData.Lang[quest.QuestNamePrefix] + " " + GameData.Lang[quest.QuestName], true);
            }

            characterArt.sprite = quest.CharacterArt;

            // Header and art are set before Activate; the sub-view is chosen and filled after it.
            Activate();

            if (viewType == ViewRequestType.PostQuest)
            {
                ActivateSubView(1);
                QuestSuccessView.AssignQuest(quest);
            }
            else
            {
                ActivateSubView(0);
                QuestSummaryView.AssignQuest(quest, viewType == ViewRequestType.NewQuest);
            }
        }
    
        protected override void OnActivate()
        {
            Base.Events.Generic.UI.OnFadeUIOn.Invoke(gameObject);
        }

        protected override void OnRefresh()
        {
        }

        protected override void OnDeactivate()
        {
            // Stacks drain last-in first-out, and all additions reach HUDQuestManager before any
            // disposals.
            while (_questsToAdd.Count > 0)
            {
                var pair = _questsToAdd.Pop();
                MonoSingleton<HUDQuestManager>.Instance.AddQuest(pair);
            }

            while (_questsToRemove.Count > 0)
            {
                MonoSingleton<HUDQuestManager>.Instance.DisposeQuest(_questsToRemove.Pop());
            }
        }

        public override void OnBecomeCurrent()
        {
            base.OnBecomeCurrent();
            GameSpeedManager.Pause(GameSpeedManager.PauseType.GameEvent, false);

            // Saves the earlier flags so blocks that were already set before the popup opened
            // survive its closing.
            _wasPanningBlocked = CameraMainControls.PanningBlocked;
            CameraMainControls.PanningBlocked = true;
            _wasRotationBlocked = CameraMainControls.RotationBlocked;
            CameraMainControls.RotationBlocked = true;
        }

        public override void OnStopBeingCurrent()
        {
            base.OnStopBeingCurrent();
            GameSpeedManager.Unpause(GameSpeedManager.PauseType.GameEvent);

            CameraMainControls.PanningBlocked = _wasPanningBlocked;
            CameraMainControls.RotationBlocked = _wasRotationBlocked;
        }
    }
}
