/*
 * Wraps the Unity Terrain on this object to answer height and ground-point queries. When a
 * TerrainProfileConfig is set, it renders a global albedo map and publishes it, with the terrain
 * position and size, as global shader values. It also runs in edit mode, where OnEnable reloads
 * the config, renders the map and pushes the globals. In play mode, Start caches the whole
 * heightmap and precomputes a crater stamp from DeformationCurve. DeformHole then adds that stamp
 * at a world position and writes the result back to the terrain.
 */
using System.Collections;
using System;
using UnityEngine;
using Base;
using System.Collections.Generic;
using UnityEngine.Rendering.HighDefinition;
using Melravex.RtsTerrain;

namespace FieldHospital
{
    [ExecuteAlways]
    public class TerrainManager : MonoSingleton<TerrainManager>, ISceneTerrain
    {
        [SerializeField]
        [HideInInspector]
        private Terrain _terrain;

        public TerrainProfileConfig config;

        private static readonly int SHADER_TerrainAlbedo = Shader.PropertyToID("_TerrainAlbedo");
        private RenderTexture globalAlbedo;

        private static readonly int SHADER_TerrainSize = Shader.PropertyToID("_TerrainSize");
        private static readonly int SHADER_TerrainPosition = Shader.PropertyToID("_TerrainPosition");

        private int _terrainLayer = -1;

        public static float GetHeightAtLoc(Vector3 position)
        {
            // Without a manager, the input height is returned unchanged.
            if (Instance == null) return position.y;
            // SampleHeight is relative to the terrain, so the manager's own height is added.
            return Instance._terrain.SampleHeight(position) + Instance.transform.position.y;
        }
        public float GetHeightAtPosition(Vector3 position)
        {
            return GetHeightAtLoc(position);
        }

        public Vector3 GetTerrainPoint(Vector3 reference)
        {
            if (_terrainLayer == -1)
            {
                // The layer index is turned into a bitmask and cached after the first call.
                _terrainLayer = (1 << LayerMask.NameToLayer("Terrain"));
            }

            RaycastHit hit;
            // Casts down from 5 units above the reference for up to 100 units against the Terrain
            // layer; a miss falls back to the sampled heightmap height.
            if (Physics.Raycast(new Ray(reference + Vector3.up * 5, Vector3.down), out hit, 100f, _terrainLayer))
            {
                reference = hit.point;
            }
            else
            {
                reference.y = GetHeightAtLoc(reference);
            }

            return reference;
        }

        private void OnEnable()
        {
            if (_terrain == null)
            {
                _terrain = GetComponent<Terrain>();
            }
            // The map is rendered before ReloadMap binds globalAlbedo as a global texture.
            RecreateMap();
            ReloadMap();
        }

        private void ReloadMap()
        {
            config?.LoadConfig(_terrain);
            Shader.SetGlobalTexture(SHADER_TerrainAlbedo, globalAlbedo);
            Shader.SetGlobalVector(SHADER_TerrainPosition, _terrain.GetPosition());
            Shader.SetGlobalVector(SHADER_TerrainSize, _terrain.terrainData.size);
        }

        private void RecreateMap()
        {
            config?.LoadConfig(_terrain);
            config?.RenderGlobalMap(ref globalAlbedo, 0);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }
        public void GenerateBasemap()
        {
        }

        public Vector2 GetTerrainToWorldVector()
        {
            // Gives heightmap samples per world unit on x and z; resolution 513 over 1026 units
            // gives 0.5.
            return new Vector2(_terrain.terrainData.heightmapResolution / _terrain.terrainData.size.x, _terrain.terrainData.heightmapResolution / _terrain.terrainData.size.z);
        }

        void Start()
        {
            // ExecuteAlways also calls Start in the editor, so deformation is set up only in play
            // mode.
            if (!Application.isPlaying) return;
            InitTerrainDeformation();
        }

        void TestTerrainDeformation()
        {
            StartCoroutine(DeformTerrainTask());
        }

        /// <summary>
        /// Waits 3 seconds, then stamps 180 holes at random points within 20 units of a fixed spot,
        /// 0.03 to 0.2 seconds apart.
        /// </summary>
        IEnumerator DeformTerrainTask()
        {
            yield return new WaitForSeconds(3f);

            for (int i = 0; i < 180; i++)
            {
                TestMakeHole();
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.03f, 0.2f));
            }
        }

        public AnimationCurve DeformationCurve;
        public int deformationWidth = 24;
        public int deformationHeight = 24;

        static float[,] deformedHeights;
        static float[,] holeData;
        static float[,] holeAddon;

        static Vector3 terrainPosition;
        static Vector3 terrainSize;
        static int heightmapResolution;

        void InitTerrainDeformation()
        {
            holeData = new float[deformationHeight, deformationWidth];
            holeAddon = new float[deformationHeight, deformationWidth];
            // The centre sits at (size - 1) / 2, so an even size of 24 puts it at 11.5, between
            // the two middle cells.
            Vector2 deformationCenter = new Vector2((deformationWidth - 1) * 0.5f, (deformationHeight - 1) * 0.5f);
            // Normalising by half the larger side samples the curve at 0 in the middle and beyond
            // 1 toward the corners. For 24 by 24 the maximum is 12: an edge cell sits about 11.5
            // away (0.96) and a corner about 16.3 away (1.36).
            float maxDistance = Mathf.Max(deformationWidth * 0.5f, deformationHeight * 0.5f);

            for (int i = 0; i < deformationWidth; i++)
            {
                for (int j = 0; j < deformationHeight; j++)
                {
                    float distance = Vector2.Distance(new Vector2(i, j), deformationCenter);
                    // Indexed [z, x], the row-then-column order of the terrain height arrays.
                    holeAddon[j, i] = DeformationCurve.Evaluate(distance / maxDistance);
                }
            }

            terrainSize = _terrain.terrainData.size;
            terrainPosition = _terrain.GetPosition();
            heightmapResolution = _terrain.terrainData.heightmapResolution;
            // Heights are fractions of terrain height; changes build up in this cached copy, so
            // repeated holes stack.
            deformedHeights = _terrain.terrainData.GetHeights(0, 0, heightmapResolution, heightmapResolution);
        }

        private void TestMakeHole()
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle;
            DeformHole(new Vector3(300f + offset.x * 20, 3.76f, 630f + offset.y * 20));
        }

        public struct ModificationData
        {
            public Vector2 position;
            public Vector2 size;

            public ModificationData(Vector2 position, Vector2 size)
            {
                this.position = position;
                this.size = size;
            }
        }

        /// <summary>
        /// Relies on the static caches filled in InitTerrainDeformation, so it works only after
        /// Start has run in play mode.
        /// </summary>
        public static void DeformHole(Vector3 WorldPosition)
        {
            Vector3 localMapPosition = WorldPosition - terrainPosition;

            // Converts world position to 0..1 terrain coordinates and then to a sample index. For
            // a terrain at the origin, 1000 units wide with resolution 513, world x 300 gives 0.3,
            // then 153.9, rounded to 154.
            Vector2 readPosition = new Vector2(localMapPosition.x / terrainSize.x, localMapPosition.z / terrainSize.z);
            int terrainX = Mathf.RoundToInt(readPosition.x * heightmapResolution);
            int terrainZ = Mathf.RoundToInt(readPosition.y * heightmapResolution);

            // Shifts the corner so the stamp is centred on that sample.
            int x = terrainX - Instance.deformationWidth / 2;
            int z = terrainZ - Instance.deformationHeight / 2;

            for (int i = 0; i < Instance.deformationWidth; i++)
            {
                for (int j = 0; j < Instance.deformationHeight; j++)
                {
                    // Curve values add to normalised height, so positive values raise the ground
                    // and negative ones lower it.
                    deformedHeights[z + j, x + i] += holeAddon[j, i];
                    holeData[j, i] = deformedHeights[z + j, x + i];
                }
            }

            // Writes back only the stamp region; SetHeightsDelayLOD defers the terrain LOD update.
            Instance._terrain.terrainData.SetHeightsDelayLOD(x, z, holeData);
        }
    }
}
