/*
 * Keeps the level's player agents in a static list indexed by each agent's Index and gives them
 * shared input handling. PlayersManager registers and looks up agents; PlayerAgentBase holds an
 * agent's identity, allies and tagged objects. PlayerAgent adds one PlayerInput shared by every
 * agent, switches its binding group between gamepad and keyboard & mouse, and tracks whether
 * controllers are on. An agent needs Initialize before AddPlayer, since its Index stays -1 until
 * then.
 */
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Base
{
    public class PlayersManager : Singleton<PlayersManager>
    {
        /// <summary>
        /// May contain null gaps left by AddPlayer, and PlayersCount counts those slots too.
        /// </summary>
        private static readonly List<PlayerAgentBase> _players = new List<PlayerAgentBase>();

        public static int PlayersCount => _players.Count;

        /// <summary>Registers a player at its Index.</summary>
        public static void AddPlayer(PlayerAgentBase player)
        {
            // Null and an agent that is already registered are ignored.
            if (player == null || _players.Contains(player))
            {
                return;
            }
            // Pads with nulls so that the agent's Index is a valid slot. Example: Index 2 on an
            // empty list gives [null, null, null], and then slot 2 is filled.
            while (_players.Count <= player.Index)
            {
                _players.Add(null);
            }
            if (player.Index >= 0 && _players[player.Index] == null)
            {
                _players[player.Index] = player;
            }
            else
            {
                // An Index of -1 (before Initialize) or a slot taken by another agent appends at
                // the end, so that agent is not found under its Index.
                _players.Add(player);
            }
        }

        public static PlayerAgentBase GetPlayerAgent(int index = 0)
        {
            // Returns null for an out-of-range index and for a padding slot.
            return index >= 0 && index < _players.Count ? _players[index] : null;
        }

        public static T GetPlayerAgent<T>(int index = 0) where T : PlayerAgentBase
        {
            return GetPlayerAgent(index) as T;
        }

        public static T FindPlayerAgent<T>() where T : PlayerAgentBase
        {
            foreach (var player in _players)
            {
                // The `is` test skips null slots, and the != uses Unity's object comparison, so a
                // destroyed agent still in the list is passed over; the first match in list order
                // wins.
                if (player is T found && found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static void FlushPlayers()
        {
            _players.Clear();
        }
    }

    /// <summary>Indexes of the level's players.</summary>
    public static class Player
    {
        public const int Human = 0;
    }

    public abstract class PlayerAgentBase : MonoBehaviour
    {
        private readonly HashSet<int> _allies = new HashSet<int>();

        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        /// <summary>
        /// Static, so one flag is shared by every agent; PlayerAgent's input switches set it.
        /// </summary>
        public static bool GamepadInUse { get; protected set; }

        /// <summary>
        /// Stays -1 until Initialize sets it.
        /// </summary>
        public int Index { get; private set; } = -1;

        public string Name { get; private set; }

        public Color Color { get; private set; }

        public virtual void Initialize(string name, int id, Color playerColor)
        {
            Name = name;
            Index = id;
            Color = playerColor;
            _allies.Clear();
            // Each player counts as its own ally, and the set is reset on every Initialize.
            _allies.Add(id);
        }

        public void SetRelationship(int player, bool ally)
        {
            if (ally)
            {
                _allies.Add(player);
            }
            else
            {
                _allies.Remove(player);
            }
        }

        public void SetObject(string key, object value)
        {
            _objects[key] = value;
        }

        /// <summary>Whether a key or the pad's south button went down this frame.</summary>
        public static bool IsSkipButtonPressed(out bool gamepad)
        {
            // On a pad only the south button counts, while on the keyboard any key counts; the
            // mouse is ignored. Both devices are polled on every call.
            gamepad = Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame;
            var keyboard = Keyboard.current;
            bool key = keyboard != null && keyboard.anyKey.wasPressedThisFrame;
            return gamepad || key;
        }
    }
}

namespace FieldHospital
{
    /// <summary>A player driven by input: owns the shared PlayerInput, its controllers and its metadata.</summary>
    public abstract class PlayerAgent : PlayerAgentBase
    {
        private static PlayerInput _input;

        /// <summary>
        /// Created on first access and shared by every agent.
        /// </summary>
        public static PlayerInput Input => _input ?? (_input = new PlayerInput());

        /// <summary>
        /// Static: any agent's Initialize sets it and any agent's OnDestroy clears it.
        /// </summary>
        public static bool Initialized { get; private set; }

        public PlayerMetadataContainer Metadata { get; private set; }

        protected bool ControllersEnabled { get; private set; }

        protected static bool AnyGamepadButtonPressed
        {
            get
            {
                var pad = Gamepad.current;
                return pad != null && pad.buttonSouth.isPressed;
            }
        }

        public override void Initialize(string name, int id, Color playerColor)
        {
            base.Initialize(name, id, playerColor);
            // Built after base.Initialize, so Name, Index and Color are already set when the
            // container receives this agent.
            Metadata = new PlayerMetadataContainer(this);
            Initialized = true;
        }

        public void InitializeControllers()
        {
            EnableAllControllers();
        }

        protected virtual void EnableAllControllers()
        {
            ControllersEnabled = true;
        }

        protected virtual void DisableAllControllers()
        {
            ControllersEnabled = false;
        }

        public void SetInputToGamepad()
        {
            GamepadInUse = true;
            // The binding mask limits the shared input to the gamepad group's bindings. The choice
            // is also kept in PlayerPrefs under "LastController": 1 for gamepad, 0 for keyboard &
            // mouse.
            Input.bindingMask = InputBinding.MaskByGroup("Gamepad");
            PlayerPrefs.SetInt("LastController", 1);
            // Raised after the flag, mask and preference are updated, so listeners read the new
            // state.
            Base.Events.Generic.OnControllerStateChange.Invoke();
        }

        public void SetInputToKeyboardAndMouse()
        {
            GamepadInUse = false;
            Input.bindingMask = InputBinding.MaskByGroup("Keyboard&Mouse");
            PlayerPrefs.SetInt("LastController", 0);
            Base.Events.Generic.OnControllerStateChange.Invoke();
        }

        /// <summary>
        /// Unity calls Update each frame; subclasses override OnUpdate for their per-frame work.
        /// </summary>
        protected virtual void Update()
        {
            OnUpdate();
        }

        protected virtual void OnUpdate()
        {
        }

        protected virtual void OnDestroy()
        {
            // Disables only controllers that were enabled, then clears the shared Initialized
            // flag.
            if (ControllersEnabled)
            {
                DisableAllControllers();
            }
            Initialized = false;
        }
    }
}
