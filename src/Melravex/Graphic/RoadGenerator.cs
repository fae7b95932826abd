/*
 * A path generator variant that adds road settings: the target path asset, a source mesh that can
 * optionally be scaled to the path width, detail assets, a terrain and a scale. It declares data
 * only.
 */
using UnityEngine;

namespace Melravex.Graphic
{
	public class RoadGenerator : PathGenerator
	{
		/// <summary>
		/// Per-prefab placement settings, with the random position bounds limited to between -1.5
		/// and 1.5 in the inspector.
		/// </summary>
		[System.Serializable]
		public class PrefabPlacement
		{
			public bool randomPrefab;
			public GameObject[] prefabs;
			public float density;
			[Range(0, 1)]
			public float randomRotation;
			public bool snapToGround;
			[Range(-1.5f, 1.5f)]
			public float randomPositionMinimum;
			[Range(-1.5f, 1.5f)]
			public float randomPositionMaximum;
		}

		[Header("Data")]
		public RoadPathAsset data;
		[Header("Road mesh")]
		public Mesh sourceMesh;
		public bool scaleMeshWidthToPath;
		[Header("Details")]
		public RoadDetail[] details;
		public Terrain terrain;

		public Vector3 scale = Vector3.one;

	}
}
