/*
 * Singleton that owns the main quest HUD on its own GameObject and shows it by activating that
 * object. SetMainQuest and the static SetMainQuestData both hand content to HUDMainQuest and then
 * show it. Dispose and OnDestroy hide it again.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    /// The required HUDMainQuest is fetched from this same object in Awake.
    /// </summary>
    [RequireComponent(typeof(HUDMainQuest))]
    public class HUDMainQuestManager : MonoSingleton<HUDMainQuestManager>
    {
        /// <summary>The UI that displays the main quest</summary>
        public HUDMainQuest QuestUI { get; private set; }

        public struct MainQuestData
        {
            public string title;
            public string description;
            public int time;
            /// <summary>
            /// The constructor leaves this false; HUDMainQuest sets it when it stores data before
            /// it is initialized.
            /// </summary>
            public bool isQueued;

            public MainQuestData(string title, string description, int time)
            {
                this.title = title;
                this.description = description;
                this.time = time;

                isQueued = false;
            }
        }

        public override void Awake()
        {
            base.Awake();

            QuestUI = GetComponent<HUDMainQuest>();
            
            // Hide by default
            ShowHide(false);
        }

        public void SetMainQuest(GameEventQuest quest)
        {
            QuestUI.AssignQuest(quest);

            ShowHide(true);
        }

        public static void SetMainQuestData(MainQuestData data)
        {
            // Goes through the singleton Instance, so callers need no reference to the manager.
            MonoSingleton<HUDMainQuestManager>.Instance.QuestUI.AssignQuestData(data);

            MonoSingleton<HUDMainQuestManager>.Instance.ShowHide(true);
        }

        public void Dispose()
        {
            QuestUI.Dispose();
            
            // Hide when disposed
            ShowHide(false);
        }

        public void ShowHide(bool show)
        {
            // Toggles the whole object, so the HUDMainQuest on it hides and shows too.
            gameObject.SetActive(show);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            Dispose();
        }
    }
}
