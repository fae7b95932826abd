/*
 * Bootstraps the start scene in Start. It turns off Unity logging, lifts the game-start pause,
 * gives the save system its worker, loads the options and creates the achievement manager. It then
 * runs the configured start sequence on a node thread, but only if one is assigned.
 */
using UnityEngine;
using Base;
using FSM;

namespace FieldHospital
{
    public class StartSceneManager: MonoBehaviour
    {
        [SerializeField] ScriptableParentNode startSceneSequence;

        NodeThread _startSequenceThread;

        void Start()
        {
            Debug.unityLogger.logEnabled = false;

            GameSpeedManager.Unpause(GameSpeedManager.PauseType.GameStart);

            Singleton<GameSave>.Instance.AssignWorker(new FHGameSaveWorker());
            Singleton<GameOptions>.Instance.LoadOptions();

            Singleton<AchievementManager>.Create();

            if (startSceneSequence != null)
            {
                _startSequenceThread = NodeThread.GetThread();
                _startSequenceThread.FireThread(startSceneSequence.GetNode());
            }
        }
    }
}
