/*
 * Checks the terrain manager and the vegetation system on a terrain from
 * FieldHospitalHost.Program.BuildTerrain. The terrain is built fresh after a loop reset for each
 * test and given one frame to start. The crater and height tests call TerrainManager's static
 * queries and deformation directly, and the road test samples a PathGenerator curve. The
 * vegetation test hosts a level and builds a VegetationSystem over three terrain trees with one
 * helper. It reads the baked instances through a second helper and polls frames while hiding is
 * done on the system's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FieldHospital;
using Melravex.Graphic;
using Melravex.Vegetation;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // J34 Terrain: the level's terrain manager answers ground heights and digs a crater where a shell lands; the vegetation hides where it lands.
    public class J34TerrainTests : IDisposable
    {
        /// <summary>
        /// Not readonly: the vegetation test replaces it with the manager of the level it hosts.
        /// </summary>
        private TerrainManager _manager;

        public J34TerrainTests()
        {
            PlayerLoop.Reset();
            _manager = FieldHospitalHost.Program.BuildTerrain();
            // One frame lets the manager's startup run before any query.
            PlayerLoop.Frame();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        [Fact]
        public void A_shell_impact_digs_a_crater_deepest_at_its_centre_and_leaves_the_rest()
        {
            Vector3 impact = new Vector3(50f, 0f, 50f);
            // The flat terrain reads height 0 at the impact point before any shell, to three
            // decimals.
            Assert.Equal(0f, TerrainManager.GetHeightAtLoc(impact), 3);

            TerrainManager.DeformHole(impact);

            float centre = TerrainManager.GetHeightAtLoc(impact);
            // Five metres out lies inside the crater, lower than the ground but higher than the
            // centre. (10,0,10), about 57 m from the impact, must be untouched.
            float rim = TerrainManager.GetHeightAtLoc(impact + new Vector3(5f, 0f, 0f));
            Assert.True(centre < -0.5f, "centre " + centre);
            Assert.True(rim > centre && rim < 0f, "rim " + rim);
            Assert.Equal(0f, TerrainManager.GetHeightAtLoc(new Vector3(10f, 0f, 10f)), 3);

            // A second shell in the same place deepens the crater.
            TerrainManager.DeformHole(impact);
            // The second hole lowers the centre by more than another metre.
            Assert.True(TerrainManager.GetHeightAtLoc(impact) < centre - 1f);
        }

        [Fact]
        public void A_point_takes_its_height_from_the_terrain_collider_below_it()
        {
            // The point keeps its x and takes its y from the terrain: 0 on flat ground, whatever
            // its starting height of 3.
            Vector3 point = _manager.GetTerrainPoint(new Vector3(20f, 3f, 30f));
            Assert.Equal(0f, point.y, 3);
            Assert.Equal(20f, point.x);
        }
    
        [Fact]
        public void A_road_is_sampled_at_even_steps_along_its_curve_with_its_width_as_normal()
        {
            PathGenerator road = new GameObject("Road").AddComponent<PathGenerator>();
            // Each point is a 2D position; the last sample comes back as (100,40,0), so the
            // position's y lands in y with z at 0.
            road.points = new List<PathGenerator.RiverPoint>
            {
                new PathGenerator.RiverPoint { position = new Vector2(0f, 0f), tangentLength = 30f, width = 4f },
                new PathGenerator.RiverPoint { position = new Vector2(60f, 0f), tangentLength = 30f, width = 4f },
                new PathGenerator.RiverPoint { position = new Vector2(100f, 40f), rotation = 90f, tangentLength = 20f, width = 6f }
            };

            // Sampling every 5 m returns the curve's length and matching lists of positions,
            // normals and tangents.
            float length = road.GetPathByDensity(out List<Vector3> positions, out List<Vector3> normals, out List<Vector3> tangents, 5f);

            // 60 m straight, then a bend whose true length is 64.25 m.
            Assert.InRange(length, 124.1f, 124.4f);
            Assert.Equal(positions.Count, normals.Count);
            // Interior steps must be 5 m, to whole units. The step ending at the last point is not
            // checked, since the length left over may be shorter.
            for (int i = 1; i < positions.Count - 1; i++)
            {
                Assert.Equal(5f, Vector3.Distance(positions[i], positions[i - 1]), 0);
            }
            Assert.Equal(new Vector3(100f, 40f, 0f), positions[positions.Count - 1]);
            // A normal's length carries the road's width: 4 near the start, 6 at the end.
            Assert.Equal(4f, normals[1].magnitude, 2);
            Assert.Equal(6f, normals[normals.Count - 1].magnitude, 2);
        }

        // The level's vegetation system over the terrain's trees: a tree prefab with one level of detail, three trees.
        private VegetationSystem Vegetation()
        {
            // The tree prefab is inactive, so its components do not start as a scene object.
            GameObject tree = new GameObject("Tree");
            tree.SetActive(false);
            VegetationInstance veg = tree.AddComponent<VegetationInstance>();
            // Two vertices give the mesh bounds from (-1,0,-1) to (1,6,1), a tree 6 m tall.
            Mesh mesh = new Mesh { vertices = new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 6f, 1f) } };
            veg.LodLevels = new[] { new VegetationInstance.LodLevel { Distance = 500f, Mesh = mesh, Materials = new[] { new Material((Shader)null) } } };
            Terrain terrain = _manager.GetComponent<Terrain>();
            terrain.terrainData.treePrototypes = new[] { new TreePrototype { prefab = tree } };
            // Positions are fractions of the terrain's size. The first two differ by 0.0078125 in
            // x only; the third lies 0.0625 lower in both x and z.
            terrain.terrainData.treeInstances = new[]
            {
                new TreeInstance { position = new Vector3(0.5f, 0.5f, 0.5f), widthScale = 1f, heightScale = 1f },
                new TreeInstance { position = new Vector3(0.5078125f, 0.5f, 0.5f), widthScale = 1f, heightScale = 1f },
                new TreeInstance { position = new Vector3(0.4375f, 0.5f, 0.4375f), widthScale = 1f, heightScale = 1f }
            };
            GameObject go = new GameObject("Vegetation");
            go.SetActive(false);
            // The terrain is set while the object is inactive, so the system starts with it
            // already there; one frame then lets it bake.
            VegetationSystem system = go.AddComponent<VegetationSystem>();
            system.Terrains = new[] { terrain };
            go.SetActive(true);
            PlayerLoop.Frame();
            return system;
        }

        private static VegetationSystem.RenderInstance[] Trees(VegetationSystem system)
        {
            // Assert.Single requires exactly one render type, for the one tree prefab. The first
            // Count instances of its first patch are sorted by x + z, so trees[0] is the tree at
            // the lowest corner.
            VegetationSystem.RenderType type = Assert.Single(PlayerLoop.GetField<Dictionary<GameObject, VegetationSystem.RenderType>>(system, "RenderTypes")).Value;
            return type.RenderPatches[0].InstancesArray.Take(type.RenderPatches[0].Count).OrderBy(t => t.WorldPos.x + t.WorldPos.z).ToArray();
        }

        [Fact]
        public void Vegetation_bakes_the_terrain_trees_and_a_shell_hides_those_within_its_radius()
        {
            // Hosts a level with an empty graph so that TerrainManager.Instance and the game
            // camera exist; the manager is taken from it.
            J03Level.Host(graph: "{\"nodes\":[],\"links\":[],\"start\":[]}");
            _manager = TerrainManager.Instance;
            // The camera sits about 67 m from the origin, inside the single level of detail's 500
            // m.
            Base.RTSCamera.GameCamera.transform.position = new Vector3(0f, 60f, -30f);
            VegetationSystem system = Vegetation();
            VegetationSystem.RenderInstance[] trees = Trees(system);
            Assert.Equal(3, trees.Length);
            Assert.Equal(new Vector3(-37.5f, 0f, -37.5f), trees[0].WorldPos);
            // Once the trees are baked, the terrain no longer draws its own trees.
            Assert.False(_manager.GetComponent<Terrain>().drawTreesAndFoliage);

            // A radius of 5 × 1.2 = 6 around the origin must reach trees[1] and trees[2]. It must
            // not reach trees[0], which is 53 m away at (-37.5, 0, -37.5).
            system.HideObjects(Vector3.zero, 5f * 1.2f);
            // Hiding finishes off the main thread, so frames run with 10 ms pauses, up to 500
            // times, until both flags are set.
            for (int i = 0; i < 500 && !(trees[1].isHidden && trees[2].isHidden); i++)
            {
                PlayerLoop.Frame();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(trees[1].isHidden && trees[2].isHidden);
            Assert.False(trees[0].isHidden);

            // The level ends and stops the system's thread; the next level's system starts its own and hides again.
            UnityEngine.Object.Destroy(system.gameObject);
            PlayerLoop.Frame();
            system = Vegetation();
            trees = Trees(system);
            // A radius of 2 around trees[0] reaches neither of the other trees.
            system.HideObjects(new Vector3(-37.5f, 0f, -37.5f), 2f);
            for (int i = 0; i < 500 && !trees[0].isHidden; i++)
            {
                PlayerLoop.Frame();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(trees[0].isHidden);
            Assert.False(trees[1].isHidden || trees[2].isHidden);
        }
    }
}
