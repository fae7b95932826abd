/*
 * Defines the player agents of a level and what each one ticks every frame. PlayerGameAgent builds
 * actor, order and resource containers in Initialize and ticks them on each update, with a rare
 * actor tick about once a second. PlayerHuman adds actor managers, selection, and cursor and
 * general controllers. It also switches input maps on and off and keeps an operation-luck buffer
 * that is saved through the custom-data dictionary. PlayerControlledAgent gives the enemy, dummy
 * and menu players one controller, which is created after the base initialization and ticked only
 * while it is enabled. An update that arrives before Initialize does nothing, because each
 * OnUpdate returns early while its containers are still null.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    // A player that owns actors in the level: its actors, orders and resources tick with it.
    public class PlayerGameAgent : PlayerAgent
    {
        /// <summary>
        /// The interval is measured in scaled seconds, because the timer adds Time.deltaTime, so
        /// the rare tick slows down or stops with the time scale.
        /// </summary>
        private const float RARE_TICK_INTERVAL = 1f;

        private bool _inputsDisabled;
        /// <summary>
        /// The interval is subtracted rather than the timer reset, so the remainder is kept: a 1.3
        /// s frame leaves 0.3 s, and the next rare tick comes 0.7 s later.
        /// </summary>
        private float _rareTickTimer;

        public PlayerActorsContainer Actors { get; private set; }
        public PlayerOrdersManager Orders { get; private set; }
        public PlayerResourcesContainer Resources { get; private set; }

        /// <summary>
        /// Each set reapplies the input maps through RefreshInputs, even when the value has not
        /// changed.
        /// </summary>
        public bool InputsDisabled
        {
            get => _inputsDisabled;
            set
            {
                _inputsDisabled = value;
                RefreshInputs();
            }
        }

        /// <summary>
        /// Subclasses call this first and then add their own parts, so everything they build sees
        /// these three containers already in place.
        /// </summary>
        public override void Initialize(string name, int id, Color playerColor)
        {
            base.Initialize(name, id, playerColor);
            Actors = new PlayerActorsContainer(this);
            Orders = new PlayerOrdersManager(this);
            Resources = new PlayerResourcesContainer(this);
        }

        protected virtual void RefreshInputs()
        {
        }

        public virtual void GetCustomDataForSerialization(Dictionary<string, string> buffor)
        {
        }

        public virtual void ApplyCustomDataForSerialization(Dictionary<string, string> buffor)
        {
        }

        /// <summary>
        /// A null Actors means Initialize has not run yet. At most one rare tick happens per frame,
        /// so a 2.5 s frame gives one tick now, leaves 1.5 s, and gives another tick on the next
        /// frame.
        /// </summary>
        protected override void OnUpdate()
        {
            base.OnUpdate();
            if (Actors == null)
            {
                return;
            }
            Actors.Tick();
            Orders.Tick();
            Resources.Tick();
            _rareTickTimer += Time.deltaTime;
            if (_rareTickTimer >= RARE_TICK_INTERVAL)
            {
                _rareTickTimer -= RARE_TICK_INTERVAL;
                Actors.RareTick();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The null-conditional calls cover an agent that is destroyed before Initialize has
            // run.
            Orders?.Dispose();
            Actors?.Dispose();
        }
    }

    public class PlayerHuman : PlayerGameAgent
    {
        /// <summary>
        /// Heavy per-actor work is spread over 10 frames, so each actor index gets its turn once
        /// every 10 frames.
        /// </summary>
        private const int HEAVY_UPDATE_FRAME_SPREAD = 10;
        /// <summary>
        /// Each operation roll moves the buffer by 0.25 times the part of the chance that did not
        /// happen; the buffer is kept within plus or minus 0.3.
        /// </summary>
        private const float OPERATION_BUFFOR_RATE = 0.25f;
        private const float OPERATION_BUFFOR_MAX = 0.3f;
        private const string OPERATION_BUFFOR_KEY = "HUMAN_OperationChanceBuffor";

        /// <summary>
        /// The field is static, so all PlayerHuman instances share one grace period. It holds an
        /// end time in unscaled seconds.
        /// </summary>
        private static float _visualsGracePeriodEnd;

        private PlayerCursorController _cursor;
        private PlayerGeneralController _general;
        private bool _radialInput;
        private float _operationChanceBuffor;

        public WorkerActorsManager Workers { get; private set; }
        public CivilianActorsManager Civilians { get; private set; }
        public WoundedActorsManager WoundedActors { get; private set; }
        public DisabledActorsManager Disabled { get; private set; }
        public PlayerSelection Selection { get; private set; }

        // Heavy per-actor checks run on one frame in HEAVY_UPDATE_FRAME_SPREAD, or every frame during a grace period.
        public static bool ShouldUpdateActorHeavyMethods(int actorIndex)
        {
            // Actor 3 on frame 17 gives (3+17)%10 == 0, so it runs; it skips frames 18 to 26 and
            // runs again on frame 27. Unscaled time keeps the grace period running while the game
            // is paused.
            return Time.unscaledTime < _visualsGracePeriodEnd || (actorIndex + Time.frameCount) % HEAVY_UPDATE_FRAME_SPREAD == 0;
        }

        public static void ActivateActorVisualsRefreshGracePeriod(float duration)
        {
            // Mathf.Max means a request can only extend the period: with 2 s left, asking for 1 s
            // leaves the end time as it is.
            _visualsGracePeriodEnd = Mathf.Max(_visualsGracePeriodEnd, Time.unscaledTime + duration);
        }

        /// <summary>
        /// Cursor and general are initialized only after every manager and the selection exist.
        /// </summary>
        public override void Initialize(string name, int id, Color playerColor)
        {
            base.Initialize(name, id, playerColor);
            Workers = new WorkerActorsManager(this);
            Civilians = new CivilianActorsManager(this);
            WoundedActors = new WoundedActorsManager(this);
            Disabled = new DisabledActorsManager(this);
            Selection = new PlayerSelection(this);
            _cursor = new PlayerCursorController(this);
            _general = new PlayerGeneralController(this);
            _cursor.Initialize();
            _general.Initialize();
        }

        // The radial menu takes the sticks: camera and cursor wait while it is open.
        public void ToggleRadialInput(bool radialOn)
        {
            // The flag is stored even while the cursor is disabled; RefreshInputs then returns
            // early, and EnableAllControllers applies the flag later.
            _radialInput = radialOn;
            RefreshInputs();
        }

        // Rolls an operation; the buffor evens out streaks of luck over successive operations.
        public bool GetOperationOutcome(float successChance)
        {
            // With a chance of 0.6 and a buffer of 0, success moves the buffer by -0.1 and failure
            // moves it by +0.15; from a buffer of 0, the expected change is 0.6·(-0.1) + 0.4·0.15
            // = 0.
            bool success = UnityEngine.Random.value < Mathf.Clamp01(successChance + _operationChanceBuffor);
            ChangeOperationChanceBuffor((success ? successChance - 1f : successChance) * OPERATION_BUFFOR_RATE);
            return success;
        }

        public void UpdateOperationChanceBufforOnForcedOperationSuccess()
        {
            // A forced outcome moves the buffer as a 50% roll would: -0.125 after a success and
            // +0.125 after a failure.
            ChangeOperationChanceBuffor(-0.5f * OPERATION_BUFFOR_RATE);
        }

        public void UpdateOperationChanceBufforOnForcedOperationFail()
        {
            ChangeOperationChanceBuffor(0.5f * OPERATION_BUFFOR_RATE);
        }

        public override void GetCustomDataForSerialization(Dictionary<string, string> buffor)
        {
            buffor[OPERATION_BUFFOR_KEY] = SerializationHelper.SerializeFloat(_operationChanceBuffor);
        }

        public override void ApplyCustomDataForSerialization(Dictionary<string, string> buffor)
        {
            // A dictionary without the key leaves the current buffer unchanged.
            if (buffor.TryGetValue(OPERATION_BUFFOR_KEY, out string value))
            {
                _operationChanceBuffor = SerializationHelper.DeserializeFloat(value);
            }
        }

        private void ChangeOperationChanceBuffor(float change)
        {
            _operationChanceBuffor = Mathf.Clamp(_operationChanceBuffor + change, -OPERATION_BUFFOR_MAX, OPERATION_BUFFOR_MAX);
        }

        protected override void RefreshInputs()
        {
            // The method does nothing before Initialize or while the cursor controller is
            // disabled, so no input map changes then.
            if (_cursor == null || !_cursor.Enabled)
            {
                return;
            }
            // Cursor and camera need both inputs enabled and the radial menu closed; General
            // follows InputsDisabled alone; RadialUI follows the radial flag even while inputs are
            // disabled.
            bool worldInput = !InputsDisabled && !_radialInput;
            Toggle(Input.Cursor, worldInput);
            Toggle(Input.Camera, worldInput);
            Toggle(Input.General, !InputsDisabled);
            Toggle(Input.RadialUI, _radialInput);
        }

        private static void Toggle(PlayerInput.ActionsBase actions, bool on)
        {
            if (on)
            {
                actions.Enable();
            }
            else
            {
                actions.Disable();
            }
        }

        /// <summary>
        /// The controllers are enabled before RefreshInputs runs, because RefreshInputs returns
        /// early while the cursor is disabled. The tooltip and accept/decline maps stay on
        /// regardless of the flags.
        /// </summary>
        protected override void EnableAllControllers()
        {
            base.EnableAllControllers();
            _cursor.Enable();
            _general.Enable();
            Input.TooltipNavigation.Enable();
            Input.SimpleAcceptDecline.Enable();
            RefreshInputs();
        }

        /// <summary>
        /// Every map is switched off whatever the flags say. The flags themselves are kept, so the
        /// next enable restores the same mix.
        /// </summary>
        protected override void DisableAllControllers()
        {
            base.DisableAllControllers();
            _cursor.Disable();
            _general.Disable();
            Input.Cursor.Disable();
            Input.Camera.Disable();
            Input.General.Disable();
            Input.RadialUI.Disable();
            Input.TooltipNavigation.Disable();
            Input.SimpleAcceptDecline.Disable();
        }

        protected override void OnUpdate()
        {
            // The base update ticks actors, orders and resources before the human-only managers. A
            // null Workers means Initialize has not run.
            base.OnUpdate();
            if (Workers == null)
            {
                return;
            }
            Selection.Tick();
            if (_cursor.Enabled)
            {
                _cursor.Tick();
            }
            Workers.Tick();
            Civilians.Tick();
            Disabled.Tick();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _cursor?.Dispose();
            _general?.Dispose();
            Workers?.Dispose();
            Civilians?.Dispose();
            WoundedActors?.Dispose();
            Disabled?.Dispose();
        }
    }

    // A player that one controller of its own runs.
    public abstract class PlayerControlledAgent<T, TController> : PlayerGameAgent where T : PlayerAgent where TController : PlayerController<T>
    {
        /// <summary>
        /// The controller is null until Initialize has run.
        /// </summary>
        protected TController Controller { get; private set; }

        protected abstract TController CreateController();

        protected abstract void TickController();

        /// <summary>
        /// CreateController runs after the base initialization, so the controller sees the
        /// containers, and it is initialized before any Enable call.
        /// </summary>
        public override void Initialize(string name, int id, Color playerColor)
        {
            base.Initialize(name, id, playerColor);
            Controller = CreateController();
            Controller.Initialize();
        }

        protected override void EnableAllControllers()
        {
            base.EnableAllControllers();
            Controller.Enable();
        }

        protected override void DisableAllControllers()
        {
            base.DisableAllControllers();
            Controller.Disable();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            // The null check covers updates that come before Initialize; the controller ticks only
            // while enabled, after the base tick.
            if (Controller != null && Controller.Enabled)
            {
                TickController();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Controller?.Dispose();
        }
    }

    public class PlayerEnemy : PlayerControlledAgent<PlayerEnemy, PlayerEnemyController>
    {
        public PlayerEnemyController EnemyController => Controller;

        protected override PlayerEnemyController CreateController() => new PlayerEnemyController(this);

        protected override void TickController() => Controller.Tick();

        /// <summary>
        /// All custom save data comes from the controller, so this needs Initialize to have run.
        /// </summary>
        public override void GetCustomDataForSerialization(Dictionary<string, string> buffor)
        {
            Controller.GetCustomDataForSerialization(buffor);
        }

        public override void ApplyCustomDataForSerialization(Dictionary<string, string> buffor)
        {
            Controller.ApplyCustomDataForSerialization(buffor);
        }
    }

    public class PlayerDummy : PlayerControlledAgent<PlayerDummy, PlayerDummyController>
    {
        protected override PlayerDummyController CreateController() => new PlayerDummyController(this);

        protected override void TickController() => Controller.Tick();
    }

    // The main menu's player: placed in the menu scene, it registers itself and keeps a few medics busy.
    public class PlayerMenuDummy : PlayerControlledAgent<PlayerMenuDummy, PlayerDummyMedicsController>
    {
        /// <summary>
        /// This sets how many medics the menu controller gets in Start.
        /// </summary>
        [SerializeField] private int medicsCount = 5;

        protected override PlayerDummyMedicsController CreateController() => new PlayerDummyMedicsController(this);

        protected override void TickController() => Controller.Tick();

        private void Start()
        {
            // The id is the player count read before AddPlayer, so the first player registered
            // gets id 0. Registration happens before the controllers and medics are set up.
            Initialize(name, PlayersManager.PlayersCount, Color.white);
            PlayersManager.AddPlayer(this);
            InitializeControllers();
            Controller.InitializeMedics(medicsCount);
        }
    }
}
