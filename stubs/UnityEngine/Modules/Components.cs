// Stand-in for UnityEngine (Unity engine core, camera, lighting and renderer modules): Camera, Light, renderers and MeshFilter as plain holders; the camera's projections compute.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public int renderCount { get; private set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        // The first enabled camera tagged MainCamera, as in Unity.
        public static Camera main
        {
            get
            {
                Camera found = null;
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera") && (found == null || c.depth > found.depth))
                    {
                        found = c;
                    }
                }
                return found;
            }
        }

        /// <summary>
        /// Nothing is drawn here: a call only increments renderCount, unlike Unity's Camera.Render,
        /// which renders the camera's view.
        /// </summary>
        public void Render()
        {
            renderCount++;
        }

        private Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        private Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;

        private Vector2 HalfSizeAt(float z)
        {
            float halfHeight = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
            return new Vector2(halfHeight * aspect, halfHeight);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ToLocal(position);
            Vector2 half = HalfSizeAt(Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z);
            return new Vector3((local.x / half.x + 1f) * 0.5f, (local.y / half.y + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfSizeAt(position.z);
            return ToWorld(new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            if (orthographic)
            {
                Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
                return new Ray(origin, transform.forward);
            }
            // For a perspective camera the ray starts at the camera's own position and passes
            // through the viewport point one unit in front. Unity's ViewportPointToRay and
            // ScreenPointToRay start the ray on the near clip plane instead.
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewportPoint(position));
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float colorTemperature { get; set; } = 6570f;
    }

    public class Renderer : Component
    {
        private Material[] m_SharedMaterials = Array.Empty<Material>();
        private bool[] m_Instanced = Array.Empty<bool>();
        private readonly Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        public Material sharedMaterial
        {
            get => m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            set
            {
                if (m_SharedMaterials.Length == 0)
                {
                    sharedMaterials = new[] { value };
                }
                else
                {
                    m_SharedMaterials[0] = value;
                    m_Instanced[0] = false;
                }
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_SharedMaterials.Clone();
            set
            {
                m_SharedMaterials = (Material[])(value ?? Array.Empty<Material>()).Clone();
                m_Instanced = new bool[m_SharedMaterials.Length];
            }
        }

        // Like Unity, reading material gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (m_SharedMaterials.Length == 0)
                {
                    return null;
                }
                Instance(0);
                return m_SharedMaterials[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_SharedMaterials.Length; i++)
                {
                    Instance(i);
                }
                return (Material[])m_SharedMaterials.Clone();
            }
            set => sharedMaterials = value;
        }

        private void Instance(int i)
        {
            if (!m_Instanced[i] && m_SharedMaterials[i] != null)
            {
                Material copy = new Material(m_SharedMaterials[i]);
                copy.name = m_SharedMaterials[i].name + " (Instance)";
                m_SharedMaterials[i] = copy;
                m_Instanced[i] = true;
            }
        }

        public virtual Bounds bounds
        {
            // Without an override, the bounds are only a zero-size box at the transform's
            // position, unlike Unity, which gives the world-space bounds of the rendered geometry.
            // A value set here is dropped, whereas Unity's setter overrides the bounds.
            get => new Bounds(transform.position, Vector3.zero);
            set
            {
            }
        }

        public bool HasPropertyBlock() => m_Blocks.Count > 0;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                m_Blocks.Remove(materialIndex);
                return;
            }
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_Blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            m_Blocks.TryGetValue(materialIndex, out MaterialPropertyBlock block);
            properties.CopyFrom(block);
        }

        internal Bounds TransformBounds(Bounds local) => Bounds.Transformed(transform, local);
    }

    public class MeshRenderer : Renderer
    {
        private Bounds? m_Bounds;

        public override Bounds bounds
        {
            get
            {
                if (m_Bounds.HasValue)
                {
                    return m_Bounds.Value;
                }
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    return TransformBounds(filter.sharedMesh.bounds);
                }
                return base.bounds;
            }
            set => m_Bounds = value;
        }
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }

        public override Bounds bounds => sharedMesh != null ? TransformBounds(sharedMesh.bounds) : base.bounds;

        /// <summary>
        /// Weights are only stored in this stub and no mesh is deformed, unlike Unity, where the
        /// weight changes the rendered shape.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }
    }

    public sealed class LightProbeProxyVolume : Behaviour
    {
    }
}
