/*
 * Shows one radial sub-option icon around a target. Hover drives an activation value from 0 to 1
 * that both scales the icon and pushes it out to a ring position. The icon is requested from the
 * UI when activation starts from zero and disposed when it shrinks back to zero. Selecting it can
 * toggle a custom camera state.
 */
using FMODUnity;
using System;
using UnityEngine;
using Base;
using static Base.GameData;

namespace FieldHospital {
    public class SubSelection : MonoBehaviour, IHUDIcon {
        public IIconTarget Target { get; private set; }
        public string Name => Base.GameData.Lang[nameLockit];
        public int Index => index;
        public int UiIndex => uiIndex;
        /// <summary>
        /// For example, index 5 gives input index 3.
        /// </summary>
        public int InputIndex => Mathf.Clamp(Index, 0, 3);
        public bool Active { get; set; }

        /// <summary>
        /// Selectable only when no camera-state override is set.
        /// </summary>
        public bool SelectSelectable => string.IsNullOrEmpty(cameraStateOverride);
        private const string hoverEvent = "event:/UI/Buildings/BuildingsOptions_Hover";
        
        [SerializeField] private int index;
        [SerializeField] private int uiIndex;
        [SerializeField] private float radius = 10f;
        
        [SerializeField] private Sprite graphic;
        [SerializeField] private string iconPool;

        [SerializeField] private string nameLockit;
        [SerializeField] private string cameraStateOverride;

        private float _activationLerp = 0f;
        private float _activationLerpTarget = 0f;

        private float _activityScale;
        private const float ACTIVATION_TIME = 0.28f;

        private float _angle;
        
        public void Initialize(IIconTarget target) => Target = target;

        private void Update() {
            // With a gamepad the scale is fixed at 1; otherwise it is 1.2 when active and 0.75
            // when not. Unscaled time is used, so the full 0-to-1 change takes 0.28 seconds even
            // when game time is scaled.
            float targetScale = PlayerAgentBase.GamepadInUse ? 1f : Active ? 1.2f : 0.75f;
            if (!Mathf.Approximately(_activityScale, targetScale)) {
                _activityScale = Mathf.MoveTowards(_activityScale, targetScale, Time.unscaledDeltaTime / ACTIVATION_TIME);
            }
            
            // Disposal is checked only while the activation is moving, so a settled icon is left
            // alone.
            if (Mathf.Approximately(_activationLerp, _activationLerpTarget)) {
                return;
            }

            _activationLerp = Mathf.MoveTowards(_activationLerp, _activationLerpTarget, Time.unscaledDeltaTime / ACTIVATION_TIME);

            if (Mathf.Approximately(_activationLerp, 0f)) {
                Events.UI.Icons.OnDispose.Invoke(this);
            }
        }

        public void OnSelect() {
            if (!string.IsNullOrEmpty(cameraStateOverride)) {
                RTSCamera.ToggleCustomState(cameraStateOverride);
            }
        }
        public void OnDeselect() { }

        public void OnHover(bool active) {
            if (!enabled) return;

            // start the animation only if the size is 0
            if (Mathf.Approximately(_activationLerp, 0f)) {
                Events.UI.Icons.OnRequest.Invoke(this);
            }
            
            _activationLerpTarget = 1f;
            // Plays the sound only when becoming active after the icon is nearly fully expanded.
            if (!Active & active & _activationLerp > 0.99f) {
                RuntimeManager.PlayOneShot(hoverEvent);
            }

            Active = active;
        }
        public void OnDehover() {
            // Retracts the icon; Update disposes it once activation reaches zero.
            _activationLerpTarget = 0f;
        }
        
        public void SetAngle(float angle) {
            _angle = angle;
        }
        
        public int IconHandleID => GetInstanceID();
        public Sprite IconSprite => graphic;
        public Color IconTint => Color.white;
        public string IconPool => iconPool;
        public Transform IconPosition => Target.IconPosition;
        public float IconScale => _activationLerp * _activityScale;
        public int IconParentId => 0;
        public Vector3 IconOffset {
            get {
                // The angle is taken relative to the camera's yaw, so the ring keeps its on-screen
                // layout as the camera turns. With _angle 90, yaw 0, radius 10 and activation 0.5,
                // the offset is the target offset plus (0, 0, 5).
                float offsetAngle = RTSCamera.Rotation.eulerAngles.y;
                float angle = _angle - offsetAngle;
                Vector3 direction = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), 0f, Mathf.Sin(angle * Mathf.Deg2Rad));
                return (direction * radius + Target.IconOffset) * _activationLerp + Target.IconOffset * (1f - _activationLerp);
            }
        }
    }
}
