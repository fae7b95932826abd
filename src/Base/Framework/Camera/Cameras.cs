/*
 * Runs a strategic camera that orbits a ground pivot at a fixed pitch, with a yaw and a zoom
 * distance. Input handlers store the latest values, and LateUpdate applies them using unscaled
 * time. Refresh then clamps the pivot to the current bounds, sets the pivot's height, and places
 * the camera behind it. Components register named custom states, and while one is current it
 * drives the camera on its own. An enabled CutsceneCamera leaves the pivot where it is but makes
 * the camera copy its transform. The static bounds list, state table and block flags are shared,
 * so they outlive any single camera instance until it clears them.
 */
using System;
using System.Collections.Generic;
using Base.Events;
using UnityEngine;

namespace Base
{
    /// <summary>
    /// Global flags that RTSCamera.LateUpdate reads every frame. A set flag stops that kind of
    /// input from changing the pivot, yaw or zoom, and RTSCamera.Start clears all three.
    /// </summary>
    public static class CameraMainControls
    {
        public static bool RotationBlocked;

        public static bool PanningBlocked;

        public static bool ZoomingBlocked;
    }

    /// <summary>A rectangle (size on X and Z, centred on the transform) the strategic camera's pivot stays in.</summary>
    public class CameraBounds : MonoBehaviour
    {
        [SerializeField]
        private Vector2 size = new Vector2(200f, 200f);

        /// <summary>
        /// Keeps point.y and limits x and z to the rectangle around root, not around this
        /// transform. With size (200, 200) and root at the origin, x and z stay within -100..100.
        /// </summary>
        public Vector3 Clamp(Vector3 point, Vector3 root)
        {
            float x = Mathf.Clamp(point.x, root.x - size.x * 0.5f, root.x + size.x * 0.5f);
            // size.y is the extent on Z, because the rectangle lies on the ground plane.
            float z = Mathf.Clamp(point.z, root.z - size.y * 0.5f, root.z + size.y * 0.5f);
            return new Vector3(x, point.y, z);
        }
    }

    /// <summary>A way of driving the camera (first person, interior...): while active its targetTransform is where the camera stands.</summary>
    [Serializable]
    public class CameraState
    {
        /// <summary>
        /// Created by Initialize. Until then it is null and CameraPivot falls back to the origin.
        /// </summary>
        protected VirtualTransform targetTransform;

        public VirtualTransform TargetTransform => targetTransform;

        public virtual Vector3 CameraPivot => targetTransform != null ? targetTransform.position : Vector3.zero;

        /// <summary>
        /// Must run before the state is used. CustomGlobalCameraState.Awake calls it before
        /// registering the state with RTSCamera.
        /// </summary>
        public virtual void Initialize()
        {
            targetTransform = new VirtualTransform(Vector3.zero, Quaternion.identity, Vector3.one, null);
        }

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        /// <summary>
        /// RTSCamera.LateUpdate calls this with unscaled delta time on each frame the state is
        /// current, and then copies TargetTransform onto the camera.
        /// </summary>
        public virtual void Update(float deltaTime)
        {
        }

        /// <summary>
        /// RTSCamera forwards the mouse position only to the current custom state.
        /// </summary>
        public virtual void OnMousePos(Vector2 mousePos)
        {
        }
    }

    /// <summary>A camera standing still that looks toward the mouse, easing in after it is entered.</summary>
    [Serializable]
    public class CameraFirstPersonStatic : CameraState
    {
        [SerializeField]
        protected Transform anchor;

        /// <summary>
        /// Degrees reached at full input: x is the yaw range and y the pitch range.
        /// </summary>
        [SerializeField]
        protected Vector2 lookRange = new Vector2(30f, 15f);

        /// <summary>
        /// OnEnter copies this into InitialTargetMovement, which Update counts down while it is
        /// positive.
        /// </summary>
        [SerializeField]
        protected float initialMovementTime = 0.5f;

        /// <summary>
        /// The input Update eases toward, scaled by lookRange. OnEnter sets it to zero.
        /// </summary>
        public Vector2 LastTargetInput;

        protected float InitialTargetMovement;

        private Vector2 _look;

        public override void Initialize()
        {
            base.Initialize();
            // Without an anchor the target stays at the origin with identity rotation.
            if (anchor != null)
            {
                targetTransform.position = anchor.position;
                targetTransform.rotation = anchor.rotation;
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            InitialTargetMovement = initialMovementTime;
            LastTargetInput = Vector2.zero;
            // Zeroing _look as well makes each entry start facing along the anchor, not where the
            // last visit left off.
            _look = Vector2.zero;
        }

        public override void Update(float deltaTime)
        {
            if (InitialTargetMovement > 0)
            {
                InitialTargetMovement -= deltaTime;
            }
            // Eases toward the input at a rate of 5 per second. At 60 fps the factor is about
            // 0.083, so each frame closes about 8% of the gap. The clamp stops a frame longer than
            // 0.2 s from overshooting.
            _look = Vector2.Lerp(_look, LastTargetInput, Mathf.Clamp01(deltaTime * 5f));
            var baseRotation = anchor != null ? anchor.rotation : Quaternion.identity;
            // Pitch is negated so that positive y input looks up. With lookRange (30, 15), input
            // (1, 1) turns -15 degrees about X and 30 about Y relative to the anchor. Only
            // rotation changes; the position stays where Initialize put it.
            targetTransform.rotation = baseRotation * Quaternion.Euler(-_look.y * lookRange.y, _look.x * lookRange.x, 0f);
        }
    }

    /// <summary>A named camera state RTSCamera.ToggleCustomState switches to; it registers itself on Awake.</summary>
    public abstract class CustomGlobalCameraState<T> : MonoBehaviour, RTSCamera.ICustomState where T : CameraState
    {
        [SerializeField]
        protected string stateName;

        [SerializeField]
        protected T cameraState;

        public string StateName => stateName;

        public CameraState State => cameraState;

        public virtual void Awake()
        {
            // Unity never leaves a serialized state null; neither does this.
            if (cameraState == null)
            {
                cameraState = (T)Activator.CreateInstance(typeof(T));
            }
            // Runs on every Awake, so the target transform is reset before the state is
            // registered.
            cameraState.Initialize();
            // Registration is by StateName: an empty name is skipped, and a later component with
            // the same name replaces this one.
            RTSCamera.RegisterCustomState(this);
        }

        public virtual void OnDestroy()
        {
            // The entry is removed only if it still points at this component, so destroying a
            // replaced duplicate leaves the newer one registered.
            RTSCamera.UnregisterCustomState(this);
        }

        /// <summary>
        /// RTSCamera.ToggleCustomState calls this after deactivating the previous state and after
        /// CurrentCustomState already names this one.
        /// </summary>
        public void Activate()
        {
            OnActivate();
        }

        public void Deactivate()
        {
            OnDeactivate();
        }

        protected abstract void OnActivate();

        protected abstract void OnDeactivate();
    }

    /// <summary>A point the camera can be put at for a cutscene or a room focus.</summary>
    public class CutsceneCamera : MonoBehaviour
    {
        [SerializeField]
        private GameObject context;

        [SerializeField]
        private Transform desaturationRoot;

        [SerializeField]
        private float desaturationRadius;

        /// <summary>
        /// Shared by all instances, so only the camera that is currently enabled can switch the
        /// cutscene off.
        /// </summary>
        private static CutsceneCamera _current;

        public bool isActive { get; private set; }

        public GameObject Context => context;

        public Vector3 DesaturationRoot => desaturationRoot != null ? desaturationRoot.position : transform.position;

        public float DesaturationRadius => desaturationRadius;

        /// <summary>
        /// Disabling a camera that is not current only clears its own flag. Enabling always takes
        /// over from any other camera, and RTSCamera then copies this transform in Refresh.
        /// </summary>
        public void SetEnabled(bool state, bool reset = false)
        {
            isActive = state;
            if (!state && _current != this)
            {
                return;
            }
            _current = state ? this : null;
            RTSCamera.SetCutsceneCamera(state ? this : null, reset);
        }
    }

    /// <summary>
    /// The strategic camera: a pivot on the ground, a yaw and a zoom, moved by input and kept in the current bounds.
    /// A custom state or a cutscene camera takes it over while active.
    /// </summary>
    public class RTSCamera : MonoSingleton<RTSCamera>
    {
        /// <summary>
        /// CustomGlobalCameraState implements this. Entries are stored by StateName and looked up
        /// through CurrentCustomState every frame.
        /// </summary>
        public interface ICustomState
        {
            string StateName { get; }

            CameraState State { get; }

            void Activate();

            void Deactivate();
        }

        /// <summary>
        /// The root is both the centre the rectangle clamps around and where ApplyCameraBounds puts
        /// the pivot.
        /// </summary>
        private struct BoundsEntry
        {
            public CameraBounds Bounds;

            public Vector3 Root;
        }

        /// <summary>
        /// Static, so bounds added before the camera exists are kept. OnDestroy empties the list.
        /// </summary>
        private static readonly List<BoundsEntry> _bounds = new List<BoundsEntry>();

        /// <summary>
        /// Maps a name to its state; an entry lives from the component's Awake to its OnDestroy.
        /// </summary>
        private static readonly Dictionary<string, ICustomState> _customStates = new Dictionary<string, ICustomState>();

        /// <summary>
        /// Raised in Awake once a camera is found. RegisterMainCameraAssigned also calls a late
        /// subscriber straight away.
        /// </summary>
        private static event Action<Camera> _mainCameraAssigned;

        /// <summary>
        /// Index into _bounds. Refresh clamps only while this is below the count, so 0 with an
        /// empty list means no clamping.
        /// </summary>
        private static int _currentBounds;

        private static CutsceneCamera _cutscene;

        private static Vector3 _audioListenerPos;

        [SerializeField]
        public Camera cam;

        [SerializeField]
        private float panSpeed = 30f;

        [SerializeField]
        private float rotationSpeed = 90f;

        [SerializeField]
        private float zoomSpeed = 10f;

        [SerializeField]
        private float minZoom = 10f;

        [SerializeField]
        private float maxZoom = 60f;

        /// <summary>
        /// Downward view angle in degrees; Refresh builds the camera rotation from it and _yaw.
        /// </summary>
        [SerializeField]
        private float pitch = 50f;

        /// <summary>
        /// The ground point the camera orbits. Refresh clamps it, sets its height, and moves the
        /// rig's own transform there.
        /// </summary>
        private Vector3 _pivot;

        private float _yaw;

        /// <summary>
        /// Distance from the pivot back to the camera along the view direction. Every setter shown
        /// keeps it within minZoom..maxZoom.
        /// </summary>
        private float _zoom = 30f;

        /// <summary>
        /// These hold the latest value from each input handler. LateUpdate reads them every frame,
        /// so a value keeps acting until a new one replaces it.
        /// </summary>
        private Vector2 _panInput;

        private Vector2 _rotateInput;

        private float _zoomInput;

        private bool _rotationButton;

        private Vector2 _freeMoveInput;

        /// <summary>
        /// Falls back to Camera.main when there is no instance or the instance has no camera.
        /// </summary>
        public static Camera GameCamera => Instance != null && Instance.cam != null ? Instance.cam : Camera.main;

        /// <summary>
        /// Empty means the strategic camera or a cutscene drives the view.
        /// </summary>
        public static string CurrentCustomState { get; private set; } = "";

        /// <summary>
        /// Only decides whether Refresh clamps the pivot to the bounds; input still moves the pivot
        /// when this is false.
        /// </summary>
        public static bool StrategicCameraEnabled { get; private set; } = true;

        public static int BoundsCount => _bounds.Count;

        public static Vector3 Position => GameCamera != null ? GameCamera.transform.position : Vector3.zero;

        public static Quaternion Rotation => GameCamera != null ? GameCamera.transform.rotation : Quaternion.identity;

        public static Vector3 AudioListenerPos => _audioListenerPos;

        /// <summary>
        /// The starting pivot and yaw come from the rig's transform, so a level positions the
        /// camera by positioning this object.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            if (cam == null)
            {
                cam = GetComponentInChildren<Camera>();
            }
            _pivot = transform.position;
            _yaw = transform.eulerAngles.y;
            if (cam != null)
            {
                // Subscribers registered before this Awake learn of the camera here.
                _mainCameraAssigned?.Invoke(cam);
            }
        }

        protected virtual void Start()
        {
            // A level's camera starts free: a view of the previous scene that blocked it went with that scene.
            CameraMainControls.RotationBlocked = false;
            CameraMainControls.PanningBlocked = false;
            CameraMainControls.ZoomingBlocked = false;
            InitializeInputs();
        }

        // The bounds belong to the level whose camera this is (GameManager adds them per level): they go with it.
        public override void OnDestroy()
        {
            base.OnDestroy();
            _bounds.Clear();
            _currentBounds = 0;
        }

        /// <summary>
        /// A hook for subclasses to bind input to OnPan, OnRotate and the other handlers. Start
        /// calls it after clearing the block flags.
        /// </summary>
        public virtual void InitializeInputs()
        {
        }

        /// <summary>
        /// Refresh sets the pivot's y from this every time, so the base keeps the pivot at height
        /// 0.
        /// </summary>
        public virtual float GetTargetHeightAt(Vector3 pos)
        {
            return 0f;
        }

        /// <summary>
        /// Subscribes the callback and, if a camera already exists, calls it at once, so callers
        /// hear of the camera whether they register before or after Awake.
        /// </summary>
        public static void RegisterMainCameraAssigned(Action<Camera> callback)
        {
            _mainCameraAssigned += callback;
            if (Instance != null && Instance.cam != null)
            {
                callback(Instance.cam);
            }
        }

        public static void UnregisterMainCameraAssigned(Action<Camera> callback)
        {
            _mainCameraAssigned -= callback;
        }

        public static void RegisterCustomState(ICustomState state)
        {
            // A null or empty name is ignored. A repeated name overwrites the earlier entry
            // without deactivating it.
            if (!string.IsNullOrEmpty(state.StateName))
            {
                _customStates[state.StateName] = state;
            }
        }

        public static void UnregisterCustomState(ICustomState state)
        {
            // Only an entry still owned by this state is removed. If it was current, the name is
            // cleared without calling Deactivate.
            if (state.StateName != null && _customStates.TryGetValue(state.StateName, out var registered) && registered == state)
            {
                _customStates.Remove(state.StateName);
                if (CurrentCustomState == state.StateName)
                {
                    CurrentCustomState = "";
                }
            }
        }

        /// <summary>Switches to the named state, or back to the strategic camera for "" or the state already on.</summary>
        public static void ToggleCustomState(string state = "")
        {
            // With "Interior" current, both ToggleCustomState("Interior") and ToggleCustomState()
            // end with "" and return to the strategic camera.
            if (state == CurrentCustomState)
            {
                state = "";
            }
            // An unknown name leaves the current state active and raises no event.
            if (!string.IsNullOrEmpty(state) && !_customStates.ContainsKey(state))
            {
                Debug.LogWarning("RTSCamera: no custom state " + state);
                return;
            }
            // The old state is deactivated before the name changes, so during its Deactivate it is
            // still the current state.
            if (!string.IsNullOrEmpty(CurrentCustomState) && _customStates.TryGetValue(CurrentCustomState, out var previous))
            {
                previous.Deactivate();
            }
            // A null argument passes the checks above and becomes "" here, so nothing is
            // activated.
            CurrentCustomState = state ?? "";
            if (CurrentCustomState.Length > 0)
            {
                _customStates[CurrentCustomState].Activate();
            }
            Generic.Camera.OnCameraCustomStateChange.Invoke(CurrentCustomState);
        }

        public static void EnableStrategicCamera()
        {
            StrategicCameraEnabled = true;
        }

        public static void EnableFreeCamera()
        {
            StrategicCameraEnabled = false;
        }

        public static void AddBounds(CameraBounds bounds, Vector3 root)
        {
            _bounds.Add(new BoundsEntry { Bounds = bounds, Root = root });
        }

        /// <summary>
        /// An out-of-range index is ignored and raises no event. Otherwise the index is stored even
        /// without an instance; with one, the pivot jumps to the root and Refresh clamps it at
        /// once.
        /// </summary>
        public static void ApplyCameraBounds(int index = 0)
        {
            if (index < 0 || index >= _bounds.Count)
            {
                return;
            }
            _currentBounds = index;
            if (Instance != null)
            {
                Instance._pivot = _bounds[index].Root;
                Instance.Refresh();
            }
            Generic.Camera.OnCameraBoundsChange.Invoke(index);
        }

        public static int GetCurrentlyUsedBounds() => _currentBounds;

        /// <summary>
        /// The arguments can come in either order: SetZoomRanges(50, 20) gives 20..50, and a
        /// current zoom of 60 drops to 50.
        /// </summary>
        public static void SetZoomRanges(float min, float max)
        {
            if (Instance == null)
            {
                return;
            }
            Instance.minZoom = Mathf.Min(min, max);
            Instance.maxZoom = Mathf.Max(min, max);
            Instance._zoom = Mathf.Clamp(Instance._zoom, Instance.minZoom, Instance.maxZoom);
        }

        /// <summary>
        /// A rotation of 0 keeps the current yaw, and a zoom of 0 or below keeps the current zoom.
        /// A given zoom is clamped, so 100 with a range of 10..60 gives 60. Refresh then clamps the
        /// pivot and moves the camera in the same call.
        /// </summary>
        public static void TeleportTo(Vector3 position, float rotation = 0f, float zoom = 0f, bool instant = false)
        {
            if (Instance == null)
            {
                return;
            }
            Instance._pivot = position;
            if (!Mathf.Approximately(rotation, 0f))
            {
                Instance._yaw = rotation;
            }
            if (zoom > 0f)
            {
                Instance._zoom = Mathf.Clamp(zoom, Instance.minZoom, Instance.maxZoom);
            }
            Instance.Refresh();
        }

        /// <summary>
        /// Without an instance the ref arguments keep the values the caller passed in.
        /// </summary>
        public static void GetCameraDataForSerialization(ref Vector3 position, ref float rotation, ref float zoom)
        {
            if (Instance == null)
            {
                return;
            }
            position = Instance._pivot;
            rotation = Instance._yaw;
            zoom = Instance._zoom;
        }

        public static bool IsVisible(Vector3 point)
        {
            var camera = GameCamera;
            if (camera == null)
            {
                return false;
            }
            var viewport = camera.WorldToViewportPoint(point);
            // The z > 0 check rejects points behind the camera, whose x and y can still fall
            // within 0..1.
            return viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
        }

        public static void SetFilterStrength(float strength)
        {
            // The real one fades a screen filter in or out: nothing is drawn in the stand-in host.
        }

        public static void SetAudioListener(Vector3 position, Quaternion rotation)
        {
            _audioListenerPos = position;
        }

        public static void SetCameraHeightAudioParameter(float value)
        {
            // The real one feeds the camera's height to the sound mix: nothing is heard in the stand-in host.
        }

        /// <summary>
        /// Returns early only when no cutscene is on and none is being set. Otherwise it stores or
        /// clears the camera and refreshes, so the view switches in the same frame.
        /// </summary>
        internal static void SetCutsceneCamera(CutsceneCamera cutscene, bool reset)
        {
            if (cutscene == null && _cutscene == null)
            {
                return;
            }
            _cutscene = cutscene;
            if (Instance != null)
            {
                Instance.Refresh();
            }
        }

        protected void OnPan(Vector2 input)
        {
            _panInput = input;
        }

        protected void OnRotate(Vector2 input)
        {
            _rotateInput = input;
        }

        protected void OnZoom(float input)
        {
            _zoomInput = input;
        }

        protected void OnRotationButton(bool pressed)
        {
            _rotationButton = pressed;
        }

        protected void OnFreeMove(Vector2 input)
        {
            _freeMoveInput = input;
        }

        protected void OnMousePos(Vector2 mousePos)
        {
            if (CurrentCustomState.Length > 0 && _customStates.TryGetValue(CurrentCustomState, out var state))
            {
                state.State?.OnMousePos(mousePos);
            }
        }

        /// <summary>
        /// Unscaled time keeps the camera responsive while game time is paused or slowed.
        /// </summary>
        protected virtual void LateUpdate()
        {
            float dt = Time.unscaledDeltaTime;
            // A current custom state takes over completely: the pivot, the bounds and any cutscene
            // are left untouched this frame.
            if (CurrentCustomState.Length > 0 && _customStates.TryGetValue(CurrentCustomState, out var state) && state.State != null)
            {
                state.State.Update(dt);
                var target = state.State.TargetTransform;
                if (cam != null && target != null)
                {
                    cam.transform.SetPositionAndRotation(target.position, target.rotation);
                }
                return;
            }
            // During a cutscene input is ignored, but Refresh still runs so the camera keeps
            // copying the cutscene transform.
            if (_cutscene == null)
            {
                var move = _panInput + _freeMoveInput;
                if (!CameraMainControls.PanningBlocked && move != Vector2.zero)
                {
                    var yawRotation = Quaternion.Euler(0f, _yaw, 0f);
                    // Panning is relative to the yaw: with _yaw at 90, input (0, 1) moves the
                    // pivot along +X at panSpeed units per second.
                    _pivot += yawRotation * new Vector3(move.x, 0f, move.y) * panSpeed * dt;
                }
                // Turning needs the rotation button held, unless a gamepad is in use.
                if (!CameraMainControls.RotationBlocked && (_rotationButton || PlayerAgentBase.GamepadInUse))
                {
                    _yaw += _rotateInput.x * rotationSpeed * dt;
                }
                if (!CameraMainControls.ZoomingBlocked && _zoomInput != 0f)
                {
                    // Positive input zooms in. With zoomSpeed 10, input 1 held for half a second
                    // takes a zoom of 30 to 25.
                    _zoom = Mathf.Clamp(_zoom - _zoomInput * zoomSpeed * dt, minZoom, maxZoom);
                }
            }
            Refresh();
        }

        /// <summary>
        /// The pivot is clamped first and its height set second, so the bounds never see a stale y.
        /// The rig follows the pivot even during a cutscene, while the camera itself takes the
        /// cutscene's transform.
        /// </summary>
        private void Refresh()
        {
            if (StrategicCameraEnabled && _currentBounds < _bounds.Count && _bounds[_currentBounds].Bounds != null)
            {
                _pivot = _bounds[_currentBounds].Bounds.Clamp(_pivot, _bounds[_currentBounds].Root);
            }
            _pivot.y = GetTargetHeightAt(_pivot);
            transform.position = _pivot;
            if (cam == null)
            {
                return;
            }
            if (_cutscene != null)
            {
                cam.transform.SetPositionAndRotation(_cutscene.transform.position, _cutscene.transform.rotation);
                return;
            }
            var rotation = Quaternion.Euler(pitch, _yaw, 0f);
            // The camera backs away from the pivot along its view. With pitch 50, yaw 0 and zoom
            // 30, it sits about 23.0 above the pivot and 19.3 toward -Z, looking down at it.
            cam.transform.SetPositionAndRotation(_pivot - rotation * Vector3.forward * _zoom, rotation);
            // The listener follows the pivot only in strategic mode. Cutscenes and custom states
            // return earlier and leave it where it was.
            _audioListenerPos = _pivot;
        }
    }
}
