// Stand-in for UnityEngine.Rendering volumes (SRP core): volumes, profiles, components and parameters hold their values, and the volume manager blends the enabled global volumes each frame as the render pipeline would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class VolumeComponentMenuAttribute : Attribute
    {
        public readonly string menu;

        public VolumeComponentMenuAttribute(string menu)
        {
            this.menu = menu;
        }
    }

    public abstract class VolumeParameter
    {
        protected bool m_OverrideState;

        public virtual bool overrideState
        {
            get => m_OverrideState;
            set => m_OverrideState = value;
        }

        internal abstract void SetValue(VolumeParameter parameter);

        internal abstract void BlendFrom(VolumeParameter parameter, float interpFactor);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        public VolumeParameter() : this(default(T), false)
        {
        }

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            m_OverrideState = overrideState;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        // Parameters that cannot be interpolated switch to the target as soon as it has any weight.
        public virtual void Interp(T from, T to, float t)
        {
            m_Value = t > 0f ? to : from;
        }

        internal override void SetValue(VolumeParameter parameter)
        {
            m_Value = ((VolumeParameter<T>)parameter).m_Value;
        }

        internal override void BlendFrom(VolumeParameter parameter, float interpFactor)
        {
            Interp(m_Value, ((VolumeParameter<T>)parameter).m_Value, interpFactor);
        }
    }

    [Serializable]
    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }

        public override void Interp(float from, float to, float t)
        {
            m_Value = from + (to - from) * t;
        }
    }

    [Serializable]
    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, min, max);
        }

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
    }

    [Serializable]
    public class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState)
        {
        }

        public override void Interp(Vector2 from, Vector2 to, float t)
        {
            m_Value = Vector2.LerpUnclamped(from, to, t);
        }
    }

    [Serializable]
    public class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState)
        {
        }

        public override void Interp(Vector4 from, Vector4 to, float t)
        {
            m_Value = Vector4.LerpUnclamped(from, to, t);
        }
    }

    [Serializable]
    public class NoInterpVector4Parameter : VolumeParameter<Vector4>
    {
        public NoInterpVector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    [Serializable]
    public class ColorParameter : VolumeParameter<Color>
    {
        // The flags only tell the inspector how to show the colour.
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper) : base(value)
        {
        }

        public override void Interp(Color from, Color to, float t)
        {
            m_Value = Color.LerpUnclamped(from, to, t);
        }
    }

    [Serializable]
    public class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    [Serializable]
    public class AnimationCurveParameter : VolumeParameter<AnimationCurve>
    {
        public AnimationCurveParameter(AnimationCurve value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    [Serializable]
    public class GradientParameter : VolumeParameter<Gradient>
    {
        public GradientParameter()
        {
        }

        public GradientParameter(Gradient value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        private List<VolumeParameter> m_Parameters;

        // The component's parameter fields in declaration order, so that two components of one type pair up.
        internal List<VolumeParameter> Parameters
        {
            get
            {
                if (m_Parameters == null)
                {
                    m_Parameters = new List<VolumeParameter>();
                    FieldInfo[] fields = GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    Array.Sort(fields, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                    foreach (FieldInfo field in fields)
                    {
                        if (typeof(VolumeParameter).IsAssignableFrom(field.FieldType) && field.GetValue(this) is VolumeParameter parameter)
                        {
                            m_Parameters.Add(parameter);
                        }
                    }
                }
                return m_Parameters;
            }
        }

        // Blends this component's overridden parameters into the given state.
        public virtual void Override(VolumeComponent state, float interpFactor)
        {
            List<VolumeParameter> own = Parameters;
            List<VolumeParameter> target = state.Parameters;
            for (int i = 0; i < own.Count && i < target.Count; i++)
            {
                if (own[i].overrideState)
                {
                    target[i].overrideState = true;
                    target[i].BlendFrom(own[i], interpFactor);
                }
            }
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // Adding a type that the profile already holds adds a second component here, while SRP
            // core throws an InvalidOperationException.
            T component = ScriptableObject.CreateInstance<T>();
            foreach (VolumeParameter parameter in component.Parameters)
            {
                parameter.overrideState = overrides;
            }
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent item in components)
            {
                if (item != null && item.GetType() == typeof(T))
                {
                    component = (T)item;
                    return true;
                }
            }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        private VolumeProfile m_Profile;

        public VolumeProfile profile
        {
            get
            {
                if (m_Profile == null)
                {
                    // This stub returns the shared profile itself, so edits made through profile
                    // change the shared asset. In SRP core the getter gives a per-volume copy of
                    // the shared profile's components.
                    m_Profile = sharedProfile != null ? sharedProfile : ScriptableObject.CreateInstance<VolumeProfile>();
                }
                return m_Profile;
            }
            set => m_Profile = value;
        }

        private void OnEnable()
        {
            VolumeManager.instance.Register(this);
        }

        private void OnDisable()
        {
            VolumeManager.instance.Unregister(this);
        }

        /// <summary>
        /// In SRP core the render pipeline calls VolumeManager.Update for each camera. Here any
        /// enabled Volume's LateUpdate drives it at most once per frame, so while no volume is
        /// enabled the stack keeps its last blended values.
        /// </summary>
        private void LateUpdate()
        {
            VolumeManager.instance.UpdateOncePerFrame();
        }
    }

    public sealed class VolumeStack
    {
        private readonly Dictionary<Type, VolumeComponent> m_Components = new Dictionary<Type, VolumeComponent>();
        private readonly Dictionary<Type, VolumeComponent> m_Defaults = new Dictionary<Type, VolumeComponent>();

        internal VolumeComponent GetComponent(Type type)
        {
            // Stack components are made on first request here, while SRP core creates one for
            // every VolumeComponent type when the stack is built.
            if (!m_Components.TryGetValue(type, out VolumeComponent component))
            {
                component = (VolumeComponent)ScriptableObject.CreateInstance(type);
                m_Components[type] = component;
                m_Defaults[type] = (VolumeComponent)ScriptableObject.CreateInstance(type);
            }
            return component;
        }

        internal void Reset()
        {
            foreach (KeyValuePair<Type, VolumeComponent> pair in m_Components)
            {
                List<VolumeParameter> target = pair.Value.Parameters;
                List<VolumeParameter> defaults = m_Defaults[pair.Key].Parameters;
                for (int i = 0; i < target.Count; i++)
                {
                    target[i].SetValue(defaults[i]);
                    target[i].overrideState = false;
                }
            }
        }
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();

        public VolumeStack stack { get; } = new VolumeStack();

        private readonly List<Volume> m_Volumes = new List<Volume>();
        private int m_LastFrame = -1;

        internal void Register(Volume volume)
        {
            if (!m_Volumes.Contains(volume))
            {
                m_Volumes.Add(volume);
            }
        }

        internal void Unregister(Volume volume)
        {
            m_Volumes.Remove(volume);
        }

        internal void UpdateOncePerFrame()
        {
            if (m_LastFrame != Time.frameCount)
            {
                m_LastFrame = Time.frameCount;
                Update();
            }
        }

        // Resets the stack to defaults and blends the enabled global volumes onto it, lowest priority first.
        // Local volumes are left out: they apply by camera position, which the stand-in does not track.
        public void Update()
        {
            stack.Reset();
            m_Volumes.RemoveAll(v => v == null);
            foreach (Volume volume in m_Volumes.OrderBy(v => v.priority).ToList())
            {
                float weight = Mathf.Clamp01(volume.weight);
                if (!volume.isGlobal || !volume.enabled || weight <= 0f)
                {
                    continue;
                }
                foreach (VolumeComponent component in volume.profile.components)
                {
                    if (component != null && component.active)
                    {
                        component.Override(stack.GetComponent(component.GetType()), weight);
                    }
                }
            }
        }
    }
}
