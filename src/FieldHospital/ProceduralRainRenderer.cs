/*
 * Draws rain as one mesh built by tiling a source mesh over a square grid. The mesh follows the
 * camera on the XZ plane in whole-cell steps at a fixed height. SetIntensity passes the shader
 * intensity through a property block and switches the object off at zero, which also stops the
 * camera following. When generateMesh is set, Awake builds the grid mesh once and gives it to this
 * renderer's and every target's mesh filter, so targets show the same mesh without building their
 * own.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.Rendering;

namespace FieldHospital
{
    public class ProceduralRainRenderer : MonoBehaviour
    {
        public bool generateMesh;
        public Mesh sourceMesh;

        public MeshFilter mf;
        public MeshRenderer mr;
        private Mesh generatedMesh;

        public float cellSize = 1;
        public int cellCount = 100;
        public float positionY = 55;

        public ProceduralRainRenderer[] targets;

        private float lastIntensity = -1;

        private MaterialPropertyBlock MPB;

        private static readonly int SHADER_Intensity = Shader.PropertyToID("_Intensity");


        private int x;
        private int z;

        private void Awake()
        {
            if (generateMesh)
            {
                GenerateMesh();
            }
            MPB = new MaterialPropertyBlock();
            // lastIntensity starts at -1, so this call always applies and the renderer starts
            // hidden.
            SetIntensity(0);
        }

        public void SetIntensity(float value)
        {
            // Repeated values are skipped so the property block is not reapplied on every call.
            if (lastIntensity == value)
            {
                return;
            }

            lastIntensity = value;
            // Any value of 0 or below deactivates the object, so LateUpdate stops running until a
            // positive value arrives.
            gameObject.SetActive(lastIntensity > 0);
            MPB.SetFloat(SHADER_Intensity, lastIntensity);
            mr.SetPropertyBlock(MPB);
        }

        private void LateUpdate()
        {
            if (lastIntensity <= 0)
            {
                return;
            }

            float sourceX = RTSCamera.Position.x ;
            float sourceZ = RTSCamera.Position.z;
            
            // Snaps to the nearest cell: with cellSize 1 and the camera at x 12.6, the grid x is
            // 13 and the rain sits at x 13. The tiled pattern therefore jumps by whole cells
            // instead of sliding with the camera.
            int gridX = Mathf.RoundToInt(sourceX / cellSize) ;
            int gridZ = Mathf.RoundToInt(sourceZ / cellSize) ;

            x = gridX;
            z = gridZ;

            this.transform.position = new Vector3(x * cellSize, positionY, z * cellSize);
            this.transform.rotation = Quaternion.identity;
        }

        private void GenerateMesh()
        {
            Vector3[] vertices = sourceMesh.vertices;
            Vector3[] normals = sourceMesh.normals;
            Vector4[] tangents = sourceMesh.tangents;
            Vector2[] uvs = sourceMesh.uv;
            int[] triangles = sourceMesh.triangles;

            int capacity = vertices.Length * cellCount * cellCount;

            var verticesNew = new List<Vector3>(capacity);
            var normalsNew = new List<Vector3>(capacity);
            var tangentsNew = new List<Vector4>(capacity);
            var uvsNew = new List<Vector2>(capacity);
            var trianglesNew = new List<int>(triangles.Length * cellCount * cellCount);

            if (cellCount < 2)
            {
                cellCount = 2;
            }

            int s = 0;
            // Centers the grid on the object. For example, cellCount 100 and cellSize 1 give an
            // offset of 50, so tiles start at -50 and the last one starts at 49.
            float offset = cellSize * (cellCount / 2f);
            for (int x = 0; x < cellCount; x++)
            {
                for (int z = 0; z < cellCount; z++)
                {
                    var p = new Vector3(x * cellSize - offset, 0, z * cellSize - offset);
                    for (int j = 0; j < vertices.Length; j++)
                    {
                        verticesNew.Add(vertices[j] + p);
                        normalsNew.Add(normals[j]);
                        tangentsNew.Add(tangents[j]);
                        uvsNew.Add(uvs[j]);
                    }

                    for (int j = 0; j < triangles.Length; j++)
                    {
                        // Each copy's indices are shifted by the number of vertices already added,
                        // so copy k points at its own vertices.
                        trianglesNew.Add(triangles[j] + s);
                    }

                    s += vertices.Length;
                }
            }

            if (generatedMesh == null)
            {
                // 32-bit indices allow more than 65535 vertices, which a grid of many copies
                // passes quickly.
                generatedMesh = new Mesh
                {
                    indexFormat = IndexFormat.UInt32
                };
            }
            generatedMesh.SetVertices(verticesNew);
            generatedMesh.SetNormals(normalsNew);
            generatedMesh.SetTangents(tangentsNew);
            generatedMesh.SetUVs(0, uvsNew);
            generatedMesh.SetIndices(trianglesNew, MeshTopology.Triangles, 0, true);

            Bounds bounds = generatedMesh.bounds;
            // Widens the bounds to the whole grid footprint and 200 units high, so the mesh is not
            // culled while any part of it is in view.
            bounds.size = new Vector3(cellSize * cellCount, 200, cellSize * cellCount);
            generatedMesh.bounds = bounds;
            mf.sharedMesh = generatedMesh;

            for (int i = 0; i < targets.Length; i++)
            {
                targets[i].mf.sharedMesh = generatedMesh;
            }
        }
    }
}
