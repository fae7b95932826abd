/*
 * A path asset storing a shared road mesh and its total path length, serialized in binary like the
 * river asset.
 */
using UnityEngine;

namespace Melravex.Graphic
{
    [PreferBinarySerialization]
    [CreateAssetMenu(menuName = "Path/Road path")]
    public class RoadPathAsset : PathAsset
    {
        public Mesh sharedMesh;
        public float totalLength;
    }
}
