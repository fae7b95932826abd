// Stand-in for UnityEngine (Unity engine core, rendering module): Shader, Material, MaterialPropertyBlock, textures, Sprite, Mesh, Graphics, LightProbes and Gizmos as plain holders; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGBAHalf = 17,
        RGBAFloat = 20
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        RFloat = 14,
        RHalf = 15,
        R8 = 16
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        private Shader(string name)
        {
            this.name = name;
        }

        // Ids are handed out in the order names are first seen, so the same name always gives the same id.
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name ?? string.Empty, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name ?? string.Empty] = id;
                }
                return id;
            }
        }

        /// <summary>
        /// Any non-empty name gives a shader, created on first request and reused after; Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!Shaders.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                Shaders[name] = shader;
            }
            return shader;
        }

        public static void SetGlobalFloat(string name, float value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(string name, Texture value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => Globals[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => Globals.TryGetValue(nameID, out object v) && v is Vector4 f ? f : default;
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => Globals.TryGetValue(nameID, out object v) ? v as Texture : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader == null ? "Material" : shader.name;
        }

        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public int renderQueue
        {
            // An unset queue reads 2000 for every shader; Unity reads the queue from the
            // material's shader.
            get => m_RenderQueue < 0 ? 2000 : m_RenderQueue;
            set => m_RenderQueue = value;
        }

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID)
        {
            if (values.TryGetValue(nameID, out object v))
            {
                if (v is Color c)
                {
                    return c;
                }
                if (v is Vector4 vec)
                {
                    return vec;
                }
            }
            return default;
        }

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null)
            {
                return;
            }
            shader = mat.shader;
            m_RenderQueue = mat.m_RenderQueue;
            values.Clear();
            foreach (KeyValuePair<int, object> pair in mat.values)
            {
                values[pair.Key] = pair.Value;
            }
            keywords.Clear();
            keywords.UnionWith(mat.keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() => values.Clear();
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetFloatArray(int nameID, float[] values) => this.values[nameID] = (float[])values.Clone();
        public void SetVectorArray(int nameID, Vector4[] values) => this.values[nameID] = (Vector4[])values.Clone();
        public Vector4 GetVector(int nameID) => values.TryGetValue(nameID, out object v) && v is Vector4 f ? f : default;

        /// <summary>
        /// Empty body: the block keeps no coefficients, while Unity copies the given light probe
        /// data into it.
        /// </summary>
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes, int sourceStart, int destStart, int count)
        {
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other == null)
            {
                return;
            }
            foreach (KeyValuePair<int, object> pair in other.values)
            {
                values[pair.Key] = pair.Value;
            }
        }
    }

    public class Texture : Object
    {
        protected int m_Width;
        protected int m_Height;

        public virtual int width
        {
            get => m_Width;
            set => m_Width = value;
        }

        public virtual int height
        {
            get => m_Height;
            set => m_Height = value;
        }

        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Math.Max(0, width);
            m_Height = Math.Max(0, height);
            format = textureFormat;
            pixels = new Color[m_Width * m_Height];
        }

        public TextureFormat format { get; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height)
            {
                pixels[y * m_Width + x] = color;
            }
        }

        // Reads RGBA32 (or RGB24/Alpha8) bytes row by row, as Unity lays them out.
        public void LoadRawTextureData(byte[] data)
        {
            // RGBAHalf and RGBAFloat are read as 4 bytes per pixel like RGBA32, and data that is
            // too short fills only as many pixels as it covers, where Unity throws.
            int stride = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            for (int i = 0; i < pixels.Length && (i + 1) * stride <= data.Length; i++)
            {
                int o = i * stride;
                if (stride == 1)
                {
                    pixels[i] = new Color(1f, 1f, 1f, data[o] / 255f);
                }
                else if (format == TextureFormat.ARGB32)
                {
                    pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                }
                else
                {
                    pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], stride == 4 ? data[o + 3] : (byte)255);
                }
            }
        }

        /// <summary>
        /// Empty body: nothing is uploaded, where Unity sends the pixel changes to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        private bool created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        /// <summary>
        /// Depth, format and readWrite are ignored here and not stored, unlike Unity.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width;
            m_Height = height;
        }

        public bool IsCreated() => created;

        public bool Create()
        {
            created = true;
            return true;
        }
    }

    public class CustomRenderTexture : RenderTexture
    {
        public CustomRenderTexture(int width, int height) : base(width, height, 0)
        {
        }

        // Nothing is drawn: an update has nothing to render.
        public void Update()
        {
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture)
        {
            this.texture = texture;
            name = texture == null ? "Sprite" : texture.name;
        }

        public Texture2D texture { get; }

        /// <summary>
        /// The rect and pivot are ignored and only the texture is kept; Unity builds the sprite
        /// from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite(texture);
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Vector2[] m_UV = Array.Empty<Vector2>();
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private Bounds m_Bounds;

        public Mesh()
        {
            name = string.Empty;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public int blendShapeCount { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_Tangents.Clone();
            set => m_Tangents = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set => m_UV = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone();
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] sub in m_SubMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() };
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(Array.Empty<int>());
                }
                if (value >= 0 && m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
                }
            }
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();

        /// <summary>
        /// UVs for any channel other than 0 are dropped; Unity stores every channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                uv = uvs.ToArray();
            }
        }

        /// <summary>
        /// The topology argument is ignored and indices are always kept as plain arrays, unlike
        /// Unity, which records it per submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_SubMeshes[submesh] = (int[])indices.Clone();
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds);

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0];
            Vector3 max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            Bounds b = default;
            b.SetMinMax(min, max);
            m_Bounds = b;
        }
    }

    public static class Graphics
    {
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null)
        {
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
        }
    }

    public static class LightProbes
    {
        /// <summary>
        /// Always gives an all-zero probe; Unity interpolates the scene's baked light probes at the
        /// position.
        /// </summary>
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe)
        {
            probe = default;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
