/*
 * Holds a terrain rendering profile as an asset and pushes its settings and the terrain's layers
 * to two places: the terrain's splat property block and a shared hidden data material. LoadConfig
 * reads each terrain layer and alphamap and writes the same values through LayerShaderProps to
 * both targets. The data material's keywords are set again on every access. RenderGlobalMap then
 * blits that data material into a 2048-square texture, so the result reflects whichever terrain
 * was loaded last. The data material and the render texture are static, so all profiles share
 * them.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Melravex.RtsTerrain
{
    [CreateAssetMenu(fileName = "Data", menuName = "Terrain/Terrain Profile Config", order = 100)]
    public class TerrainProfileConfig : ScriptableObject
    {
        public Material terrainMaterial;
        static readonly int SHADER_EnableHeightBlend = Shader.PropertyToID("_EnableHeightBlend");
        static readonly int SHADER_HeightTransition = Shader.PropertyToID("_HeightTransition");
        public bool drawInstanced = true;
        public bool heightBaseBlend = true;
        [Range(0, 1)]
        public float heightTransition = 0.3f;
        /// <summary>
        /// Created lazily by the dataMaterial property; being static, every profile and every
        /// terrain writes to this same instance.
        /// </summary>
        static Material _dataMaterial;
        /// <summary>
        /// Width and height in pixels of the render texture that RenderGlobalMap creates.
        /// </summary>
        const int globalResolution = 2048;
        /// <summary>
        /// Last texture passed to RenderGlobalMap; NeedsToRecreateRenderTexture reports true only
        /// while this is null.
        /// </summary>
        static RenderTexture rTex;

        /// <summary>
        /// Index i matches terrainData.alphamapTextures[i], whose RGBA channels carry the weights
        /// of four layers each, so four slots cover sixteen layers of weights.
        /// </summary>
        static int[] Shader_Control = new int[] { Shader.PropertyToID("_Control0"), Shader.PropertyToID("_Control1"), Shader.PropertyToID("_Control2"), Shader.PropertyToID("_Control3") };
        /// <summary>
        /// Cached property IDs for layer indices 0 to 7; LoadConfig uses entry i for terrain layer
        /// i, so there are slots for eight layers.
        /// </summary>
        static LayerShaderProps[] layerShaderProps = new LayerShaderProps[]
        {
        new LayerShaderProps(0), new LayerShaderProps(1), new LayerShaderProps(2), new LayerShaderProps(3),
        new LayerShaderProps(4), new LayerShaderProps(5), new LayerShaderProps(6), new LayerShaderProps(7),
        };

        /// <summary>
        /// Shader property IDs for one layer index, resolved once from strings and reused on every
        /// load.
        /// </summary>
        struct LayerShaderProps
        {
            public int _Splat;
            public int _SplatST_ST;
            public int _Normal;
            public int _Mask;
            public int _Metallic;
            public int _Smoothness;
            public int _NormalScale;
            public int _DiffuseRemapScale;
            public int _MaskMapRemapOffset;
            public int _MaskMapRemapScale;
            public int _LayerHasMask;

            /// <summary>
            /// Appends the layer index to each base name, e.g. layer 3 gives _Splat3, _Splat3_ST,
            /// _Mask3 and _LayerHasMask3.
            /// </summary>
            public LayerShaderProps(int layerId)
            {
                _Splat = Shader.PropertyToID("_Splat" + layerId);
                _SplatST_ST = Shader.PropertyToID("_Splat" + layerId + "_ST");
                _Normal = Shader.PropertyToID("_Normal" + layerId);
                _Mask = Shader.PropertyToID("_Mask" + layerId);
                _Metallic = Shader.PropertyToID("_Metallic" + layerId);
                _Smoothness = Shader.PropertyToID("_Smoothness" + layerId);
                _NormalScale = Shader.PropertyToID("_NormalScale" + layerId);
                _DiffuseRemapScale = Shader.PropertyToID("_DiffuseRemapScale" + layerId);
                _MaskMapRemapOffset = Shader.PropertyToID("_MaskMapRemapOffset" + layerId);
                _MaskMapRemapScale = Shader.PropertyToID("_MaskMapRemapScale" + layerId);
                _LayerHasMask = Shader.PropertyToID("_LayerHasMask" + layerId);
            }

            /// <summary>
            /// Writes one layer's values twice, identically: into the terrain's property block and
            /// into the shared data material, so the terrain render and the blitted map use the
            /// same textures and parameters.
            /// </summary>
            public void AssignLayer(MaterialPropertyBlock mpb, TerrainLayer layer, Vector3 terrainSize, Material dataMaterial)
            {
                // Tiling is expressed as repeats across the whole terrain: a 1000-unit-wide
                // terrain with a 15-unit tile gives about 66.7 in x, and the 0.001 floor keeps a
                // zero tile size from dividing by zero.
                Vector4 _SplatST_ST_val = new Vector4(
                    terrainSize.x / Mathf.Max(0.001f, layer.tileSize.x),
                    terrainSize.z / Mathf.Max(0.001f, layer.tileSize.y),
                    layer.tileOffset.x, layer.tileOffset.y);
                mpb.SetTexture(_Splat, layer.diffuseTexture);
                mpb.SetVector(_SplatST_ST, _SplatST_ST_val);
                mpb.SetTexture(_Normal, layer.normalMapTexture);
                mpb.SetTexture(_Mask, layer.maskMapTexture);
                mpb.SetFloat(_Metallic, layer.metallic);
                mpb.SetFloat(_Smoothness, layer.smoothness);
                mpb.SetFloat(_NormalScale, layer.normalScale);
                mpb.SetVector(_DiffuseRemapScale, layer.diffuseRemapMax);
                mpb.SetVector(_MaskMapRemapOffset, layer.maskMapRemapMin);
                mpb.SetVector(_MaskMapRemapScale, layer.maskMapRemapMax);
                // Flag is 1 when a mask map is assigned and 0 when it is null.
                mpb.SetFloat(_LayerHasMask, layer.maskMapTexture == null ? 0 : 1);

                dataMaterial.SetTexture(_Splat, layer.diffuseTexture);
                dataMaterial.SetVector(_SplatST_ST, _SplatST_ST_val);
                dataMaterial.SetTexture(_Normal, layer.normalMapTexture);
                dataMaterial.SetTexture(_Mask, layer.maskMapTexture);
                dataMaterial.SetFloat(_Metallic, layer.metallic);
                dataMaterial.SetFloat(_Smoothness, layer.smoothness);
                dataMaterial.SetFloat(_NormalScale, layer.normalScale);
                dataMaterial.SetVector(_DiffuseRemapScale, layer.diffuseRemapMax);
                dataMaterial.SetVector(_MaskMapRemapOffset, layer.maskMapRemapMin);
                dataMaterial.SetVector(_MaskMapRemapScale, layer.maskMapRemapMax);
                dataMaterial.SetFloat(_LayerHasMask, layer.maskMapTexture == null ? 0 : 1);
            }
        }


        /// <summary>
        /// Returns at once for a null terrain. Otherwise it assigns drawInstanced and the material
        /// template only when they differ, then fills the splat property block and the data
        /// material from the terrain's layers and alphamaps.
        /// </summary>
        public void LoadConfig(Terrain terrain)
        {
            if (terrain == null) return;
            if (terrain.drawInstanced != drawInstanced) terrain.drawInstanced = drawInstanced;
            if (terrain.materialTemplate != terrainMaterial) terrain.materialTemplate = terrainMaterial;
            MaterialPropertyBlock mbp = new MaterialPropertyBlock();
            // Starting from the terrain's current block keeps properties already on it; the block
            // is written back only after all layers and control maps are set.
            terrain.GetSplatMaterialPropertyBlock(mbp);
            var layers = terrain.terrainData.terrainLayers;
            var size = terrain.terrainData.size;
            for (int i = 0; i < layers.Length; i++)
            {
                // Assign Properties
                layerShaderProps[i].AssignLayer(mbp, layers[i], size, dataMaterial);
            }

            // Apply control textures
            for (int i = 0; i < terrain.terrainData.alphamapTextures.Length; i++)
            {
                mbp.SetTexture(Shader_Control[i], terrain.terrainData.alphamapTextures[i]);
                dataMaterial.SetTexture(Shader_Control[i], terrain.terrainData.alphamapTextures[i]);
            }
            terrain.SetSplatMaterialPropertyBlock(mbp);
            // The decal flag and render queue go on the shared terrainMaterial asset, so they
            // affect every terrain that uses it.
            terrainMaterial.SetFloat("_SupportDecals", 1);

            terrainMaterial.renderQueue = 2225;
            // Position, size and normal map of the last loaded terrain, for the data material to
            // read when RenderGlobalMap blits.
            dataMaterial.SetVector("_Terrain_Position", terrain.GetPosition());
            dataMaterial.SetVector("_Terrain_Size", terrain.terrainData.size);
            dataMaterial.SetTexture("_TerrainNormal", terrain.normalmapTexture);
        }


        /// <summary>
        /// Returns null when the hidden shader cannot be found; nothing is cached then, so a later
        /// access tries again.
        /// </summary>
        static Material dataMaterial
        {
            get
            {
                if (_dataMaterial == null)
                {
                    Shader dataShader = Shader.Find("Hidden/TerrainLitData");
                    if (dataShader == null) return null;
                    _dataMaterial = new Material(dataShader);
                }
                // Keywords are enabled on every access, not only on creation, so the cached
                // material always carries them.
                _dataMaterial.EnableKeyword("RTS_TERRAIN");
                _dataMaterial.EnableKeyword("_TERRAIN_BLEND_HEIGHT");
                _dataMaterial.EnableKeyword("_TERRAIN_8_LAYERS");
                _dataMaterial.EnableKeyword("_NORMALMAP_TANGENT_SPACE0");
                _dataMaterial.EnableKeyword("_NORMALMAP_TANGENT_SPACE1");
                _dataMaterial.EnableKeyword("_NORMALMAP_TANGENT_SPACE2");
                _dataMaterial.EnableKeyword("_NORMALMAP_TANGENT_SPACE3");
                _dataMaterial.EnableKeyword("_NORMALMAP");
                _dataMaterial.EnableKeyword("_MASKMAP");
                return _dataMaterial;
            }
        }

        /// <summary>
        /// True until RenderGlobalMap has stored a texture in the static field.
        /// </summary>
        public static bool NeedsToRecreateRenderTexture
        {
            get { return rTex == null; }
        }
        /// <summary>
        /// When the caller passes null, allocates a 2048x2048 ARGB32 texture with a 16-bit depth
        /// buffer and hands it back through ref; a non-null texture is reused as is. Call after
        /// LoadConfig so the data material holds a terrain's layers.
        /// </summary>
        public void RenderGlobalMap(ref RenderTexture rTex, int pass)
        {
            if (rTex == null)
            {
                rTex = new RenderTexture(globalResolution, globalResolution, 16, RenderTextureFormat.ARGB32);
                if (!rTex.IsCreated()) rTex.Create();
            }

            // The ref parameter shadows the static field, so the class name is needed to record
            // the texture for NeedsToRecreateRenderTexture.
            TerrainProfileConfig.rTex = rTex;
            // A null source makes the blit draw the chosen pass of the data material over the
            // whole target.
            Graphics.Blit(null, rTex, dataMaterial, pass);
        }
    }
}
