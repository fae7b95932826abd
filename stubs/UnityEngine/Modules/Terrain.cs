// Stand-in for UnityEngine (Unity terrain module): Terrain and TerrainData with a real heightfield; heights are sampled and interpolated from it.
using System;

namespace UnityEngine
{
    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Texture2D normalMapTexture { get; set; }
        public Texture2D maskMapTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public Vector2 tileOffset { get; set; }
        public float metallic { get; set; }
        public float smoothness { get; set; }
        public float normalScale { get; set; } = 1f;
        public Vector4 diffuseRemapMax { get; set; } = Vector4.one;
        public Vector4 maskMapRemapMin { get; set; }
        public Vector4 maskMapRemapMax { get; set; } = Vector4.one;
    }

    public struct TreeInstance
    {
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        public float rotation;
        public int prototypeIndex;
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    // Heights are held normalised (0..1 of size.y) in a [z, x] grid, as Unity's GetHeights returns them.
    public sealed class TerrainData : Object
    {
        private int m_Resolution = 33;
        private float[,] m_Heights = new float[33, 33];
        private Vector3 m_Size = new Vector3(1000f, 600f, 1000f);

        public int heightmapResolution
        {
            get => m_Resolution;
            set
            {
                m_Resolution = Math.Max(2, value);
                m_Heights = new float[m_Resolution, m_Resolution];
            }
        }

        public Vector3 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        public TerrainLayer[] terrainLayers { get; set; } = Array.Empty<TerrainLayer>();
        public Texture2D[] alphamapTextures { get; set; } = Array.Empty<Texture2D>();
        public TreeInstance[] treeInstances { get; set; } = Array.Empty<TreeInstance>();
        public TreePrototype[] treePrototypes { get; set; } = Array.Empty<TreePrototype>();

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            float[,] result = new float[height, width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Rows and columns outside the grid repeat the nearest edge sample here,
                    // whereas Unity throws an argument exception for a region outside the
                    // heightmap.
                    result[y, x] = m_Heights[Math.Clamp(yBase + y, 0, m_Resolution - 1), Math.Clamp(xBase + x, 0, m_Resolution - 1)];
                }
            }
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
            {
                for (int x = 0; x < heights.GetLength(1); x++)
                {
                    int gy = yBase + y;
                    int gx = xBase + x;
                    // Samples that fall outside the grid are skipped silently here, whereas Unity
                    // throws when the array reaches past the heightmap.
                    if (gy >= 0 && gx >= 0 && gy < m_Resolution && gx < m_Resolution)
                    {
                        m_Heights[gy, gx] = Math.Clamp(heights[y, x], 0f, 1f);
                    }
                }
            }
        }

        public void SetHeightsDelayLOD(int xBase, int yBase, float[,] heights) => SetHeights(xBase, yBase, heights);

        // World height (relative to the terrain) at a grid sample.
        public float GetHeight(int x, int y)
        {
            return m_Heights[Math.Clamp(y, 0, m_Resolution - 1), Math.Clamp(x, 0, m_Resolution - 1)] * m_Size.y;
        }

        // Bilinear height at normalised coordinates (0..1 across the terrain).
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Math.Clamp(x, 0f, 1f) * (m_Resolution - 1);
            float fy = Math.Clamp(y, 0f, 1f) * (m_Resolution - 1);
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            int x1 = Math.Min(x0 + 1, m_Resolution - 1);
            int y1 = Math.Min(y0 + 1, m_Resolution - 1);
            float tx = fx - x0;
            float ty = fy - y0;
            float h0 = GetHeight(x0, y0) + (GetHeight(x1, y0) - GetHeight(x0, y0)) * tx;
            float h1 = GetHeight(x0, y1) + (GetHeight(x1, y1) - GetHeight(x0, y1)) * tx;
            return h0 + (h1 - h0) * ty;
        }
    }

    public sealed class Terrain : Behaviour
    {
        private MaterialPropertyBlock m_SplatBlock;

        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public bool drawInstanced { get; set; }
        public bool drawTreesAndFoliage { get; set; } = true;
        public Texture normalmapTexture { get; set; }

        public Vector3 GetPosition() => transform.position;

        // World height of the ground below a world position, relative to the terrain's own height.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null)
            {
                return 0f;
            }
            Vector3 local = worldPosition - GetPosition();
            Vector3 size = terrainData.size;
            return terrainData.GetInterpolatedHeight(local.x / size.x, local.z / size.z);
        }

        public void GetSplatMaterialPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(m_SplatBlock);

        public void SetSplatMaterialPropertyBlock(MaterialPropertyBlock properties)
        {
            m_SplatBlock = new MaterialPropertyBlock();
            m_SplatBlock.CopyFrom(properties);
        }
    }
}
