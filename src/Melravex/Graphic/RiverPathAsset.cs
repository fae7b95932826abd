/*
 * A path asset storing a shared river mesh and its total path length, serialized in binary form.
 */
using UnityEngine;

namespace Melravex.Graphic
{
	[PreferBinarySerialization]
	[CreateAssetMenu(menuName = "Path/River path")]
	public class RiverPathAsset : PathAsset
	{
		public Mesh sharedMesh;
		public float totalLength;
	}
}
