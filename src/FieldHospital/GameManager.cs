/*
 * Runs the level lifecycle as a scene singleton. Awake clears per-run state, keeps only the level
 * name and testing flag in TempData, and subscribes to scene events. When a scene load is about to
 * finish, InitializeLevel creates one agent per PlayerData entry, sets alliances, registers the
 * camera bounds, activates the buildings and passes the level name to GameFlowManager.
 * ProcessPlayerLosing sends the game to the GameOver scene. If a save is still loading, the loss
 * is held and Update replays it later. Static helpers expose the handicap ratio and the player's
 * name.
 */
using FSM;
using System;
using System.Text;
using Base;
using Base.Events;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace FieldHospital
{
    /// <summary>
    /// ExecuteInEditMode makes Awake and OnDestroy run in the editor too. That is why both return
    /// at once when the application is not playing, so an edit-time instance never touches global
    /// state or event subscriptions.
    /// </summary>
    [ExecuteInEditMode]
    public class GameManager : MonoSingleton<GameManager>
    {
        public enum SaveVersion
        {
            Submission,
            Patch1,
            Patch2,
            PostReleaseHotfixes,
        }
        public const SaveVersion CURRENT_SAVE_VERSION = SaveVersion.PostReleaseHotfixes;

        [Serializable]
        public struct CameraSpaceData
        {
            public CameraBounds bounds;
            public Transform root;

            /// <summary>
            /// Falls back to the bounds object's own position when no root transform is assigned.
            /// </summary>
            public Vector3 RootPosition => root == null ? bounds.transform.position : root.transform.position;
        }

        [Serializable]
        public struct PlayerData
        {
            public string name;
            public Sprite flag;
            public Color color;
            public BoxCollider houseVolume;
            /// <summary>
            /// Player indices, meaning positions in the players array, that InitializeLevel marks
            /// as allied with this player.
            /// </summary>
            public int[] allies;
        }

        [SerializeField] private GameObject[] buildingsParents;
        [SerializeField] private PlayerData[] players;
        [SerializeField] private CameraSpaceData[] cameraSpaces;
        [SerializeField, CustomVector2("Camera zoom override", "min", "max")] private Vector2 cameraZoomOverride;

        /// <summary>
        /// Handicap level, read only through GetHandicapRatio; 0 maps to a ratio of 1.
        /// </summary>
        private int _handicap = 0;

        public PlayerData[] Players => players;


        /// <summary>
        /// Set when a loss arrives while a save is still loading. Update later replays the loss
        /// with the stored reason.
        /// </summary>
        private bool _gameLostDuringLoad = false;
        private string _gameLostDuringLoadReason = null;

        public override void Awake()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            base.Awake();

            _gameLostDuringLoad = false;
            _gameLostDuringLoadReason = null;

            CallbackParamBuilder.ResetCounters();

            NavMesh.pathfindingIterationsPerFrame = 2000; // must be done before creating a pathfind unit

            // Load level name in case we reloaded through a TempData cache clear
            var level = TempData.GetString("LevelToLoad");
            // Both values are read before TempData.Clear and written back after it, so they are
            // the only entries that survive the clear.
            var testingMode = TempData.GetFlag("TestingMod");

            TempData.Clear();

            if (!string.IsNullOrEmpty(level))
            {
                TempData.SetString("LevelToLoad", level);
            }

            TempData.SetFlag("TestingMod", testingMode);



            // These are static events. OnDestroy removes the handlers so a later scene never calls
            // into a destroyed manager.
            Base.Events.Scene.OnLoadPreFinish += OnSceneLoaded;
            Base.Events.Scene.OnResetDueToUserChangeRequest += OnResetToMenuSceneRequest;
        }

        private string levelToLoad = "";

        private void Update()
        {
            // Waits until the pending save load is done and the scene loader can accept a new
            // scene. The flag is cleared before the call so the loss is processed only once.
            if (_gameLostDuringLoad && !GameSave.LoadPending && SceneLoader.CheckIfCanLoadScene())
            {
                _gameLostDuringLoad = false;
                ProcessPlayerLosing(_gameLostDuringLoadReason);
            }
        }

        public override void OnDestroy()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            CallbackParamBuilder.ResetCounters();

            // Resets process-wide state (players, game speed, pause, terrain) so the next scene
            // starts from defaults.
            PlayersManager.FlushPlayers();
            GameSpeedManager.TimePreset = GameSpeedManager.Preset.NORMAL;
            GameSpeedManager.UnpauseTotal();

            Base.Events.Scene.OnLoadPreFinish -= OnSceneLoaded;
            Base.Events.Scene.OnResetDueToUserChangeRequest -= OnResetToMenuSceneRequest;

            SceneTerrain.AssignSceneTerrain(null);
        }

        private void OnResetToMenuSceneRequest()
        {
            SceneLoader.LoadSceneSimple("Menu");
        }

        private void OnSceneLoaded()
        {
            levelToLoad = TempData.GetString("LevelToLoad");
            InitializeLevel();
        }

        private void OnApplicationFocus(bool focus)
        {
            if (!focus)
            {
                // Losing focus opens the in-game menu, unless a pause for application unfocus is
                // already marked.
                if (!GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.APPLICATION_UNFOCUS))
                {
                    Events.Player.Input.OnIGM.Invoke();
                }
            }
        }

        public static GameManager.SaveVersion LOADED_SAVE_VERSION = SaveVersion.PostReleaseHotfixes;

        private void InitializeLevel()
        {
            // Listeners prepare their pools before the pooled main camera is fetched below.
            Base.Events.Scene.OnPrePoolRequest.Invoke();

            SceneTerrain.AssignSceneTerrain(TerrainManager.Instance);
            GameSpeedManager.UnpauseTotal();

            //Detach the pooled CAM_MainCamera parent from the pooling root
            ObjectPool.GetFromPool("CAM_MainCamera").Parent.transform.SetParent(null);

            // Initialize players based on their data
            for (int i = 0; i < players.Length; ++i)
            {
                GameObject temp = new GameObject(players[i].name);
                PlayerGameAgent player = null;
                // The player index picks the agent type: index 1 gets PlayerEnemy, index 2 gets
                // PlayerDummy, and index 0 or any index of 3 and up gets PlayerHuman.
                switch (i)
                {
                    case 1:
                        player = temp.AddComponent<PlayerEnemy>();

                        break;

                    case 2:
                        player = temp.AddComponent<PlayerDummy>();
                        break;

                    default:
                        player = temp.AddComponent<PlayerHuman>();

                        break;
                }

                // The loop index becomes the player's id, the same index used by the allies arrays
                // and by GetPlayerAgent.
                player.Initialize(players[i].name, i, players[i].color);
                player.Actors.AssignHouseVolume(players[i].houseVolume);

                player.SetObject("flag", players[i].flag);

                PlayersManager.AddPlayer(player);
            }


            PlayerUI.CreateInstance();

            // Set player allies
            for (int i = 0; i < players.Length; i++)
            {
                // This pass runs only after every player has been added, so each ally index names
                // a registered agent. Controllers are initialized after that player's
                // relationships are set.
                for (int j = 0; j < players[i].allies.Length; j++)
                {
                    PlayersManager.GetPlayerAgent(i).SetRelationship(players[i].allies[j], true);
                }

                ((PlayersManager.GetPlayerAgent(i) as PlayerAgent)).InitializeControllers();
            }

            // Register level space config
            for (int i = 0; i < cameraSpaces.Length; ++i)
            {
                // Each camera space adds its bounds with its root position. ApplyCameraBounds then
                // applies all registered bounds together.
                RTSCamera.AddBounds(cameraSpaces[i].bounds,cameraSpaces[i].RootPosition);
            }
            RTSCamera.ApplyCameraBounds();


            //Enable buildings, then call InitializeAutoOwner
            foreach (var buildingsParent in buildingsParents)
            {
                // The includeInactive argument finds disabled buildings too; each one is activated
                // before it resolves its owner.
                foreach (var building in buildingsParent.GetComponentsInChildren<ActorBuilding>(true))
                {
                    building.gameObject.SetActive(true);
                    building.InitializeAutoOwner();
                }
            }

            // Read scene camera config
            if (!Mathf.Approximately(cameraZoomOverride.sqrMagnitude, 0))
            {
                RTSCamera.SetZoomRanges(cameraZoomOverride.x, cameraZoomOverride.y);
            }

            // Restore level name in case of reload
            if (!string.IsNullOrEmpty(levelToLoad))
            {
                TempData.SetString("LevelToLoad", levelToLoad);
            }


            Base.Events.Generic.Overlay.OnToggle.Invoke(false, 2f);

            GameFlowManager.Instance.LoadLevel(levelToLoad);

            // Clears game-over state left from a previous round.
            TempData.SetString("GameOverReason", "");
            TempData.SetFlag("LevelComplete", false);
        }

        public void ProcessPlayerLosing(string reason)
        {
            // During a pending save load the loss is deferred: the reason is stored and Update
            // calls this method again once loading ends.
            if (GameSave.LoadPending)
            {
                _gameLostDuringLoad = true;
                _gameLostDuringLoadReason = reason;

                return;
            }

            // A debug console cheat with a positive value suppresses the loss entirely.
            if (DebugConsole.GetCheat("irollnat21") > 0)
            {
                return;
            }

            var player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            // Player index 0 is treated as the local player here.
            if (player.Metadata["MemorialUnlocked"] > 0)
            {
                var building = player.Actors.FindBuilding("cemetery");
                if (building != null)
                {
                    var graveyardData = building.GetSideData<ActorSideDataGraveyard>();
                    var deceasedList = graveyardData.DeceasedList;

                    // The deceased entries are copied into a new list in TempData. The GameOver
                    // scene can then read them there instead of from the building in the scene
                    // being left.
                    var newDeceasedList = new System.Collections.Generic.List<Deceased>();

                    foreach (var deceased in deceasedList)
                    {
                        newDeceasedList.Add(deceased);
                    }

                    TempData.SetObject("DeceasedList", newDeceasedList);
                }
            }



            TempData.SetString("GameOverReason", reason);
            SceneLoader.LoadSceneSimple("GameOver");
        }

        public static void SetHandicap(int level)
        {
            // Without a live manager the value is dropped.
            if (MonoSingleton<GameManager>.Instance == null)
            {
                return;
            }

            MonoSingleton<GameManager>.Instance._handicap = level;
        }

        /// <summary>
        /// Maps handicap level to a multiplier: 1 gives 2, 2 gives 5, 3 gives 10, and anything else
        /// gives 1. A non-negative cap clamps the level first, so handicap 3 with cap 1 gives level
        /// 1 and ratio 2, and cap 0 gives ratio 1. With no manager instance the ratio is 1.
        /// </summary>
        public static int GetHandicapRatio(int cap = -1)
        {
            if (MonoSingleton<GameManager>.Instance == null)
            {
                return 1;
            }

            var level = MonoSingleton<GameManager>.Instance._handicap;
            if (cap >= 0)
            {
                level = Mathf.Clamp(level, 0, cap);
            }

            switch (level)
            {
                case 1: return 2;
                case 2: return 5;
                case 3: return 10;
                default: return 1;
            }
        }

        public static string GetPlayerName()
        {
            // Returns the Steamworks persona name when its manager is initialized, otherwise an
            // empty string.
            if (SteamManager.Initialized)
            {
                return Steamworks.SteamFriends.GetPersonaName();
            }

            return "";
        }
    }
}
