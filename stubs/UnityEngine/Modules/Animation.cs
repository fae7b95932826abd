// Stand-in for UnityEngine (Unity animation, particle, culling and IMGUI modules): Animator holding its parameters (a set trigger plays a state of its name for a frame), ParticleSystem as a holder, CullingGroup, and GUI calls that draw nothing.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
        UnscaledTime = 2
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = string.Empty;
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    // A controller lists the parameters an Animator starts with.
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();
    }

    public struct AnimatorStateInfo
    {
        internal int m_Name;
        internal int m_Tag;

        public int shortNameHash => m_Name;

        public bool IsName(string name) => Animator.StringToHash(name) == m_Name;

        public bool IsTag(string tag) => Animator.StringToHash(tag) == m_Tag;
    }

    public class Animator : Behaviour
    {
        private sealed class Parameter
        {
            public int id;
            public string name;
            public AnimatorControllerParameterType type;
            public float value;
        }

        [NonSerialized]
        private Dictionary<int, Parameter> m_Parameters;
        [NonSerialized]
        private List<Parameter> m_Order;
        private RuntimeAnimatorController m_Controller;
        private AnimatorStateInfo m_State = new AnimatorStateInfo { m_Name = StringToHash("Idle"), m_Tag = StringToHash("Idle") };

        /// <summary>
        /// speed and updateMode are only stored and nothing here reads them, whereas Unity applies
        /// them to playback.
        /// </summary>
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                m_Parameters = null;
                m_Order = null;
            }
        }

        // The parameters start from the controller's defaults, also in a fresh clone.
        private List<Parameter> Order
        {
            get
            {
                if (m_Order == null)
                {
                    m_Order = new List<Parameter>();
                    m_Parameters = new Dictionary<int, Parameter>();
                    if (m_Controller != null)
                    {
                        foreach (AnimatorControllerParameter p in m_Controller.parameters)
                        {
                            Parameter param = Get(p.nameHash, p.type, true);
                            param.name = p.name;
                            param.value = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : p.defaultBool ? 1f : 0f;
                        }
                    }
                }
                return m_Order;
            }
        }

        public int parameterCount => Order.Count;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                AnimatorControllerParameter[] result = new AnimatorControllerParameter[Order.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = GetParameter(i);
                }
                return result;
            }
        }

        public AnimatorControllerParameter GetParameter(int index)
        {
            // Unity's GetParameter reports the controller's default values. This stub fills the
            // default fields with the parameter's current value instead.
            Parameter p = Order[index];
            return new AnimatorControllerParameter
            {
                name = p.name,
                type = p.type,
                defaultFloat = p.value,
                defaultInt = (int)p.value,
                defaultBool = p.value != 0f
            };
        }

        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

        // Unity hashes names with CRC32.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            int hash = (int)~crc;
            lock (Names)
            {
                Names[hash] = name;
            }
            return hash;
        }

        // Parameters are created when first set, since no controller asset defines them.
        private Parameter Get(int id, AnimatorControllerParameterType type, bool create)
        {
            List<Parameter> order = Order;
            // Unity warns and ignores a set on a parameter the controller lacks or that has
            // another type. Here a missing parameter is created with the setter's type, and an
            // existing one takes the value whatever its type.
            if (!m_Parameters.TryGetValue(id, out Parameter p) && create)
            {
                string name;
                lock (Names)
                {
                    Names.TryGetValue(id, out name);
                }
                p = new Parameter { id = id, name = name ?? id.ToString(), type = type };
                m_Parameters[id] = p;
                order.Add(p);
            }
            return p;
        }
        public void SetFloat(int id, float value) => Get(id, AnimatorControllerParameterType.Float, true).value = value;
        public void SetInteger(int id, int value) => Get(id, AnimatorControllerParameterType.Int, true).value = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Get(id, AnimatorControllerParameterType.Bool, true).value = value ? 1f : 0f;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => Get(id, AnimatorControllerParameterType.Trigger, true).value = 1f;
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => Get(id, AnimatorControllerParameterType.Trigger, true).value = 0f;

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Get(id, AnimatorControllerParameterType.Float, false)?.value ?? 0f;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => (int)(Get(id, AnimatorControllerParameterType.Int, false)?.value ?? 0f);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => (Get(id, AnimatorControllerParameterType.Bool, false)?.value ?? 0f) != 0f;

        /// <summary>
        /// The layer index is ignored: one state serves every layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_State;

        private const string DefaultState = "Idle";

        [NonSerialized]
        private bool m_InTriggerState;

        // With no controller asset, the states are named after the triggers: a set trigger is consumed on the next
        // frame by entering the state of its name (its tag too), which plays for a frame and returns to Idle.
        private void Update()
        {
            if (m_InTriggerState)
            {
                m_InTriggerState = false;
                Play(DefaultState);
            }
            foreach (Parameter p in Order)
            {
                if (p.type == AnimatorControllerParameterType.Trigger && p.value != 0f)
                {
                    p.value = 0f;
                    Play(p.id, -1, 0f);
                    m_InTriggerState = true;
                    return;
                }
            }
        }

        // The state played is current at once; its tag is its own name.
        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, 0f);

        /// <summary>
        /// layer and normalizedTime are ignored, unlike Unity, which uses them to pick the layer
        /// and the start time within the state.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            m_State.m_Name = stateNameHash;
            m_State.m_Tag = stateNameHash;
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; set; }
    }

    public class ParticleSystem : Component
    {
        private bool m_Playing;

        internal float m_Rate = 10f;

        public struct MinMaxCurve
        {
            public float constant { get; set; }

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
        }

        // Modules are views on their system, as in Unity: setting a property on a copy changes the system.
        public struct EmissionModule
        {
            internal ParticleSystem m_System;

            public MinMaxCurve rateOverTime
            {
                get => new MinMaxCurve(m_System.m_Rate);
                set => m_System.m_Rate = value.constant;
            }
        }

        public EmissionModule emission => new EmissionModule { m_System = this };

        public bool isPlaying => m_Playing;

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            yield return this;
            if (withChildren)
            {
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>())
                {
                    if (child != this)
                    {
                        yield return child;
                    }
                }
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.m_Playing = true;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// Only the playing flag changes. stopBehavior is ignored, since no particles exist to
        /// clear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.m_Playing = false;
            }
        }

        // No particles are simulated: what is emitted is nothing the game reads back.
        public void Emit(EmitParams emitParams, int count)
        {
        }

        /// <summary>
        /// Unlike Unity, no collision is ever reported: the list is emptied and the count is zero.
        /// </summary>
        public int GetCollisionEvents(GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            return 0;
        }
    }

    public struct BoundingSphere
    {
        public Vector3 position;
        public float radius;

        public BoundingSphere(Vector3 pos, float rad)
        {
            position = pos;
            radius = rad;
        }
    }

    public struct CullingGroupEvent
    {
        internal int m_Index;
        internal byte m_PrevState;
        internal byte m_ThisState;

        private const byte VisibleFlag = 128;
        private const byte DistanceMask = 127;

        public int index => m_Index;
        public bool isVisible => (m_ThisState & VisibleFlag) != 0;
        public bool wasVisible => (m_PrevState & VisibleFlag) != 0;
        public bool hasBecomeVisible => isVisible && !wasVisible;
        public bool hasBecomeInvisible => !isVisible && wasVisible;
        public int currentDistance => m_ThisState & DistanceMask;
        public int previousDistance => m_PrevState & DistanceMask;
    }

    // Each frame, visibility comes from the target camera's view and the distance band from the reference point; changes raise onStateChanged.
    public class CullingGroup : IDisposable
    {
        public delegate void StateChanged(CullingGroupEvent sphere);

        private static readonly List<CullingGroup> Live = new List<CullingGroup>();

        public CullingGroup()
        {
            Live.Add(this);
            ModuleRunner.Ensure();
        }

        internal static void UpdateAll()
        {
            foreach (CullingGroup group in Live.ToArray())
            {
                group.Update();
            }
        }

        private BoundingSphere[] m_Spheres = Array.Empty<BoundingSphere>();
        private int m_Count;
        private float[] m_Distances = Array.Empty<float>();
        private Vector3 m_Reference;
        private Transform m_ReferenceTransform;
        private byte[] m_States = Array.Empty<byte>();

        public Camera targetCamera { get; set; }
        public StateChanged onStateChanged { get; set; }
        public bool enabled { get; set; } = true;

        public void Dispose()
        {
            Live.Remove(this);
            m_Spheres = Array.Empty<BoundingSphere>();
            m_Count = 0;
            onStateChanged = null;
        }

        public void SetBoundingSpheres(BoundingSphere[] array)
        {
            ModuleRunner.Ensure();
            m_Spheres = array ?? Array.Empty<BoundingSphere>();
            m_Count = m_Spheres.Length;
            m_States = new byte[m_Spheres.Length];
        }

        public void SetBoundingSphereCount(int count)
        {
            m_Count = Math.Min(count, m_Spheres.Length);
        }

        public void SetBoundingDistances(float[] distances)
        {
            m_Distances = distances ?? Array.Empty<float>();
        }

        public void SetDistanceReferencePoint(Transform transform)
        {
            m_ReferenceTransform = transform;
        }

        public bool IsVisible(int index)
        {
            return (m_States[index] & 128) != 0;
        }

        public int GetDistance(int index)
        {
            return m_States[index] & 127;
        }

        private void Update()
        {
            if (!enabled)
            {
                return;
            }
            Vector3 reference = m_ReferenceTransform != null ? m_ReferenceTransform.position : m_Reference;
            for (int i = 0; i < m_Count; i++)
            {
                BoundingSphere s = m_Spheres[i];
                bool visible = false;
                if (targetCamera != null)
                {
                    Vector3 v = targetCamera.WorldToViewportPoint(s.position);
                    // Unity tests the camera's view frustum. This stub counts a sphere as visible
                    // when it is not wholly behind the camera and its centre lies within half a
                    // viewport beyond each edge, so spheres just off screen still count as
                    // visible.
                    visible = v.z + s.radius > 0f && v.x > -0.5f && v.x < 1.5f && v.y > -0.5f && v.y < 1.5f;
                }
                float d = Vector3.Distance(reference, s.position) - s.radius;
                int band = 0;
                while (band < m_Distances.Length && d > m_Distances[band])
                {
                    band++;
                }
                byte state = (byte)((visible ? 128 : 0) | Math.Min(band, 127));
                if (state != m_States[i])
                {
                    CullingGroupEvent e = new CullingGroupEvent { m_Index = i, m_PrevState = m_States[i], m_ThisState = state };
                    m_States[i] = state;
                    onStateChanged?.Invoke(e);
                }
            }
        }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            // Only fontSize, alignment and the normal state's colour and background are copied,
            // whereas Unity copies the whole style.
            fontSize = other.fontSize;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        /// <summary>
        /// Unlike Unity, Button never reports a click, so code guarded by it never runs here. Label
        /// and DrawTexture draw nothing.
        /// </summary>
        public static bool Button(Rect position, string text) => false;

        public static bool Button(Rect position, string text, GUIStyle style) => false;

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }
}
