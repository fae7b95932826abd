/*
 * A singleton that owns the side-panel list of HUDQuest entries. AddQuest takes a UI_Task or
 * UI_Quest element from the pool, parents it and its QuestDummy into two lists, binds it to the
 * quest and to the shared hover slider, and DisposeQuest reverses that. A vertical Scroll2 axis
 * moves a wrapping selection index, only the selected entry's description stays open, and an
 * Action input clicks that entry. The toggle handlers slide the panel in or out and copy its state
 * into the camera-rotation and time-speed blocking flags.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDQuestManager : MonoSingleton<HUDQuestManager>
    {
        /// <summary>
        /// Receives each entry's QuestDummy placeholder, while questList receives the visible
        /// entries.
        /// </summary>
        [SerializeField] private RectTransform questDummyList;
        [SerializeField] private RectTransform questList;
        [SerializeField] private HUDHoverSlide hoverSlide;

        /// <summary>
        /// Entries in the order they were added. selectedIndex points into this list, and -1 means
        /// nothing is selected.
        /// </summary>
        private List<HUDQuest> quests;

        private int selectedIndex;
        /// <summary>
        /// Last stick direction, reset to 0 on cancel. A held stick fires repeated performed
        /// callbacks, so this allows one step per push; a direct reversal still steps.
        /// </summary>
        private float navigateValue;

        /// <summary>
        /// Every subscription made here is removed in OnDestroy.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            
            quests = new List<HUDQuest>();
            Events.Gameplay.Quest.OnToggleQuestsSideHUDOn += ToggleSideQuestHUDOn;
            Events.Gameplay.Quest.OnToggleQuestsSideHUDOff += ToggleSideQuestHUDOff;
            Events.UI.Other.OnSelectionHUDToggle += ToggleSideQuestHUD;
            Events.UI.Input.OnAxis.Subscribe("Scroll2", OnNavigate);
            Events.UI.Input.OnAction.Subscribe(OnAction);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            Events.Gameplay.Quest.OnToggleQuestsSideHUDOn -= ToggleSideQuestHUDOn;
            Events.Gameplay.Quest.OnToggleQuestsSideHUDOff -= ToggleSideQuestHUDOff;
            Events.UI.Other.OnSelectionHUDToggle -= ToggleSideQuestHUD;
            Events.UI.Input.OnAxis.Unsubscribe("Scroll2", OnNavigate);
            Events.UI.Input.OnAction.Unsubscribe(OnAction);
        }

        
        /// <summary>
        /// Acts only on a performed "Action" input while the panel is slid in, no HUDView is open
        /// and the selection is valid. Camera rotation is unblocked before the click.
        /// </summary>
        private void OnAction(string input, InputAction.CallbackContext context)
        {
            if(!context.performed)
                return;
            if(selectedIndex < 0 || selectedIndex >= quests.Count)
                return;
            if(!hoverSlide.IsSliding)
                return;
            if(HUDView.Current != null)
                return;
            if(input != "Action")
                return;
            CameraMainControls.RotationBlocked = false;
            
            quests[selectedIndex].OnClick();
        }
            

        /// <summary>
        /// A cancel resets the direction so the next push counts. Movement needs |y| above 0.9.
        /// </summary>
        private void OnNavigate(string id, InputAction.CallbackContext context)
        {
            if (context.canceled)
            {
                navigateValue = 0;
                return;
            }

            if(!context.performed)
                return;
            
            int count = quests.Count;
            if(!hoverSlide.IsSliding || count < 1)
                return;
            
            var val = context.ReadValue<Vector2>();
            int lastIndex = selectedIndex;
            
            if (val.y > 0.9f)
            {
                if (navigateValue == 0 || navigateValue < -0.9f)
                {
                    selectedIndex++;
                    navigateValue = 1f;
                   
                }
            }
            
            if (val.y < -0.9f)
            {
                if (navigateValue == 0 || navigateValue > 0.9f)
                {
                    selectedIndex--;
                    navigateValue = -1;
                    
                }
            }
            
            // Wraps any index from -count upward, e.g. with 3 entries, 3 becomes 0 and -1 becomes
            // 2. Starting from -1 with no push, the index becomes 2, so the last entry gets
            // selected.
            selectedIndex = (selectedIndex + count) % count;

            if (selectedIndex != lastIndex)
            {
                SetSelectedIndex(selectedIndex);
            }
        }

        
        /// <summary>
        /// Opens only the description at index and closes the rest, so -1 closes them all.
        /// </summary>
        private void SetSelectedIndex(int index)
        {
            int count = quests.Count;

            if (count < 1)
                return;
            for (int i = 0; i < count; i++)
            {
                quests[i].OpenDescription(i == index);
            }
        }
        
        
        
        
        /// <summary>
        /// Hidden quests are skipped, and so is a quest whose name and ID hash match an existing
        /// entry. After binding, the entry is collapsed and the panel slides out. The OpenTitle
        /// handler is removed again in DisposeQuest(HUDQuest).
        /// </summary>
        public void AddQuest(GameEventQuest quest)
        {
            if(quest.Hidden)
                return;
            
            foreach (var dummyQuest in quests)
            {
                if (dummyQuest.Quest.QuestName == quest.QuestName && dummyQuest.Quest.QuestIDHash == quest.QuestIDHash)
                    return;
            }
            
            var questTemplate = quest.IsTask ? "UI_Task" : "UI_Quest";
            var questElement = ObjectPool.GetFromPool(questTemplate).GetComponent<HUDQuest>();
            questElement.QuestDummy.transform.SetParent(questDummyList);
            questElement.QuestDummy.transform.LocalReset();
            questElement.transform.SetParent(questList);
            questElement.transform.LocalReset();
            questElement.gameObject.SetActive(true);
            questElement.AssignQuest(quest);
            questElement.Slider = hoverSlide;
            questElement.OpenTitle(false);
            questElement.Slider.ToggleSlide(false);
            hoverSlide.OnSliderStateChanged += questElement.OpenTitle;
            quests.Add(questElement);

            // Every add reorders all entries. Tasks move to the top, so a task added later ends up
            // above an earlier one, and main-quest dummies move to the end of the dummy list.
            foreach (var qE in quests)
            {
                if (qE is HUDTask)
                {
                    qE.transform.SetAsFirstSibling();
                }
                else if(qE.Quest.MainQuest)
                {
                    qE.QuestDummy.transform.SetAsLastSibling();
                }
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(questList);
        }

        /// <summary>
        /// Matches by name only, so every entry with that name gets the time. Only the text
        /// changes, not the entries' own countdowns.
        /// </summary>
        public void RefreshQuestTimer(GameEventQuest quest, int time)
        {
            foreach (var q in quests)
            {
                if (q.Quest.QuestName == quest.QuestName)
                {
                    q.RefreshTimer(time);
                }
            }
        }
        
        /// <summary>
        /// The loop runs backwards with no break, so of several matches the earliest added one is
        /// removed. Only one entry goes per call.
        /// </summary>
        public void DisposeQuest(GameEventQuest quest)
        {
            HUDQuest qE = null;
            for (int i = quests.Count - 1; i >= 0; i--)
            {
                if (quests[i].Quest == quest)
                {
                    qE = quests[i];
                }
            }

            if (qE != null)
            {
                DisposeQuest(qE);
            }
        }

        /// <summary>
        /// Same as the quest overload, but matched by QuestName.
        /// </summary>
        public void DisposeQuest(string quest)
        {
            HUDQuest qE = null;
            for (int i = quests.Count - 1; i >= 0; i--)
            {
                if (quests[i].Quest.QuestName == quest)
                {
                    qE = quests[i];
                }
            }

            if (qE != null)
            {
                DisposeQuest(qE);
            }
        }

        /// <summary>
        /// When the last entry leaves, ToggleSideQuestHUD(true) toggles the panel if it was sliding
        /// and clears the time-speed block.
        /// </summary>
        public void DisposeQuest(HUDQuest questElement)
        {
            questElement.Dispose();
            ObjectPool.ReturnToPool(questElement.Poolable);
            quests.Remove(questElement);
            hoverSlide.OnSliderStateChanged -= questElement.OpenTitle;
            
            if(quests.Count <= 0)
                ToggleSideQuestHUD(true);
        }

        /// <summary>
        /// Clears every entry and returns each one to the pool.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < quests.Count; i++)
            {
                quests[i].Dispose();
                ObjectPool.ReturnToPool(quests[i].Poolable);
            }
            quests.Clear();
        }
        
        #region TOGGLE


        /// <summary>
        /// With no entries it only clears the time-speed block. If the panel isn't already in, the
        /// selection starts at the newest entry.
        /// </summary>
        private void ToggleSideQuestHUDOn()
        {
            
            if(quests.Count <= 0)
            {
                PlayerGeneralController.BlockTimeReduceIncrease = false;
                return;
            }

            if (!hoverSlide.IsSliding)
            {
                selectedIndex = quests.Count - 1;
                SetSelectedIndex(selectedIndex);
            }
            
            
            
            CameraMainControls.RotationBlocked = true;
            hoverSlide.ToggleSlide(true);
            PlayerGeneralController.BlockTimeReduceIncrease = hoverSlide.IsSliding;
        }
        
        /// <summary>
        /// Clears the selection, which closes every description, and unblocks camera rotation.
        /// </summary>
        private void ToggleSideQuestHUDOff()
        {
            
            if(quests.Count <= 0)
            {
                PlayerGeneralController.BlockTimeReduceIncrease = false;
                return;
            }

            selectedIndex = -1;
            SetSelectedIndex(selectedIndex);
            CameraMainControls.RotationBlocked = false;
            hoverSlide.ToggleSlide(false);
            PlayerGeneralController.BlockTimeReduceIncrease = hoverSlide.IsSliding;
        }

        /// <summary>
        /// Acts only when hiding is requested while the panel is sliding. It then clears the
        /// time-speed block and toggles the slider.
        /// </summary>
        private void ToggleSideQuestHUD(bool hide)
        {
            if(!hide || !hoverSlide.IsSliding)
            {
                return;  
            }
            PlayerGeneralController.BlockTimeReduceIncrease = !hide;
            hoverSlide.ToggleSlide();
        }


        #endregion

    }
}
