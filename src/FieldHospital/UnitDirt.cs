/*
 * Fades blood, mud and rim-light overlays on a unit's renderers toward target opacities, and
 * passes limb cut-out values to the shader, all through one shared property block. SetDirt and the
 * Show methods only change targets and mark an update as pending. Update then steps the opacities
 * once per frame with nonzero delta time until each reaches its target. ApplyPropertyBlock writes
 * the eased opacities and limb values to every renderer, or clears the block when nothing would
 * show.
 */
using UnityEngine;
using FSM;
using Base;

namespace FieldHospital
{
    public class UnitDirt : MonoBehaviour
    {
        private static readonly int SHADER_DirtOpacity = Shader.PropertyToID("_DirtOpacity");
        private static readonly int SHADER_RimLight = Shader.PropertyToID("_RimLight");
        private static readonly int SHADER_RimLightPower = Shader.PropertyToID("_RimLightPower");
        private static readonly int SHADER_RimLightOpacity = Shader.PropertyToID("_RimLightOpacity");
        private static readonly int SHADER_LimbClipValues = Shader.PropertyToID("_LimbClipValues");

        /// <summary>
        /// Opacity change per second: blood and mud take 2 seconds to go from 0 to 1, and rim light
        /// takes 0.2 seconds.
        /// </summary>
        private const float BlendSpeed_Blood = 0.5f;
        private const float BlendSpeed_Mud = 0.5f;
        private const float BlendSpeed_Rimlight = 5f;

        /// <summary>
        /// Opacities at or below this value count as off when deciding whether to clear the
        /// property block.
        /// </summary>
        private const float MinimumOpacity = 0.001f;

        public Renderer[] renderers;

        private MaterialPropertyBlock mpb;
        private bool _updateTaskPending = false;

        private float _targetOpacityBlood = 0;
        private float _targetOpacityMud = 0;
        private float _targetOpacityRimlight = 0;

        private float _opacityBlood = 0;
        private float _opacityMud = 0;
        private float _opacityRimlight = 0;

        private Vector4 _limbCutout = Vector4.zero;

        public enum DirtTypes
        {
            Blood,
            Mud,
            RimLight
        }

        public void ShowBlood(bool on)
        {
            SetDirt(DirtTypes.Blood, on ? 1 : 0);
        }

        public void ShowMud(bool on)
        {
            SetDirt(DirtTypes.Mud, on ? 1 : 0);
        }

        public void ShowRimLight(bool on)
        {
            SetDirt(DirtTypes.RimLight, on ? 1 : 0);
        }

        public void SetDirt(DirtTypes dirtType, float opacity)
        {
            // Calls on an inactive object are dropped and the target stays unchanged.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            switch (dirtType)
            {
                case DirtTypes.Blood:
                    // The comparison uses the raw value but the stored target is clamped, so
                    // passing 1.5 stores 1.
                    if (!Mathf.Approximately(_targetOpacityBlood, opacity))
                    {
                        _targetOpacityBlood = Mathf.Clamp01(opacity);
                        _updateTaskPending = true;
                    }
                    break;
                case DirtTypes.Mud:
                    if (!Mathf.Approximately(_targetOpacityMud, opacity))
                    {
                        _targetOpacityMud = Mathf.Clamp01(opacity);
                        _updateTaskPending = true;
                    }
                    break;
                case DirtTypes.RimLight:
                    if (!Mathf.Approximately(_targetOpacityRimlight, opacity))
                    {
                        _targetOpacityRimlight = Mathf.Clamp01(opacity);
                        _updateTaskPending = true;
                    }
                    break;
            }
        }

        private void Update()
        {
            // With zero delta time no step could advance, so the pending flag is kept for a later
            // frame.
            if (_updateTaskPending && !Mathf.Approximately(Time.deltaTime, 0))
            {
                _updateTaskPending = false;
                UpdateTask();
            }
        }

        public void SetLimbs(float armLeft, float armRight, float legLeft, float legRight)
        {
            _limbCutout.x = armLeft;
            _limbCutout.y = armRight;
            _limbCutout.z = legLeft;
            _limbCutout.w = legRight;

            // Limb values are applied immediately instead of waiting for Update.
            UpdateTask();
        }

        private void UpdateTask()
        {
            bool Repeat = true;
            if (Repeat)
            {
                Repeat = false;
                Repeat |= SmoothToValue(ref _opacityBlood, _targetOpacityBlood, BlendSpeed_Blood);
                Repeat |= SmoothToValue(ref _opacityMud, _targetOpacityMud, BlendSpeed_Mud);
                Repeat |= SmoothToValue(ref _opacityRimlight, _targetOpacityRimlight, BlendSpeed_Rimlight);

                ApplyPropertyBlock();
                // Keeps the update pending while any opacity still moved this frame, so Update
                // runs it again next frame.
                _updateTaskPending |= Repeat;
            }
        }

        private bool HasLimbCutout()
        {
            return _limbCutout.x > 0 || _limbCutout.y > 0 || _limbCutout.z > 0 || _limbCutout.w > 0;
        }

        private void ApplyPropertyBlock()
        {
            // With every overlay off and no limb cut, the property block is removed so the
            // renderers draw with their plain material values.
            if (_opacityBlood <= MinimumOpacity && _opacityMud <= MinimumOpacity && _opacityRimlight <= MinimumOpacity && !HasLimbCutout())
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                    {
                        renderers[i].SetPropertyBlock(null);
                    }
                }
                return;
            }

            CreatePropertyBlock();
            // Blood goes in x and mud in y of one vector; each is eased before it is sent.
            mpb.SetVector(SHADER_DirtOpacity, new Vector4(EaseInOut(_opacityBlood), EaseInOut(_opacityMud), 0, 0));
            mpb.SetFloat(SHADER_RimLightOpacity, EaseInOut(_opacityRimlight));
            mpb.SetVector(SHADER_LimbClipValues, _limbCutout);

            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].SetPropertyBlock(mpb);
                }
            }
        }

        private void CreatePropertyBlock()
        {
            if (mpb == null)
            {
                mpb = new MaterialPropertyBlock();
                float intensity = 150f;
                mpb.SetColor(SHADER_RimLight, new Color(1.498039f * intensity, 0.682353f * intensity, 0.2196078f * intensity, 1));
                mpb.SetFloat(SHADER_RimLightPower, BlendSpeed_Rimlight);
            }
        }

        /// <summary>
        /// Moves linearly by speed times deltaTime toward the target, clamped so it never passes
        /// it. At speed 0.5 and deltaTime 0.1, a value of 0.3 heading for 1 becomes 0.35. Returns
        /// true whenever the value changed, including the step that lands on the target, so one
        /// extra frame runs before it returns false.
        /// </summary>
        private static bool SmoothToValue(ref float current, float target, float speed)
        {
            if (!Mathf.Approximately(current, target))
            {
                if (target > current)
                {
                    current = Mathf.Clamp(current + Time.deltaTime * speed, 0, target);
                }
                else
                {
                    current = Mathf.Clamp(current - Time.deltaTime * speed, target, 1);
                }

                return true;
            }
            return false;
        }

        public static float EaseIn(float t)
        {
            return t * t;
        }

        private static float Flip(float x)
        {
            return 1 - x;
        }

        public static float EaseOut(float t)
        {
            return Flip(Mathf.Pow(Flip(t), 2));
        }

        /// <summary>
        /// Blends ease-in into ease-out using t itself as the weight. At t 0.5 this is lerp(0.25,
        /// 0.75, 0.5) = 0.5, and at t 0.25 it is lerp(0.0625, 0.4375, 0.25) ≈ 0.156; 0 and 1 map to
        /// themselves.
        /// </summary>
        public static float EaseInOut(float t)
        {
            return Mathf.Lerp(EaseIn(t), EaseOut(t), t);
        }
    }
}
