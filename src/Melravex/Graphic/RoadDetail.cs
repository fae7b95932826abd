/*
 * An asset describing props scattered along a road: which prefabs to use, placement density,
 * random rotation, position, scale ranges, an offset, and snapping to the ground.
 */
using UnityEngine;

namespace Melravex.Graphic
{
    [CreateAssetMenu(menuName = "Path/Road detail")]
    public class RoadDetail : ScriptableObject
    {
        public bool randomPrefab;
        public GameObject[] prefabs;
        /// <summary>
        /// The Min attribute keeps the inspector value at 0.001 or more, so the density stays
        /// positive.
        /// </summary>
        [Min(0.001f)]
        public float density;
        /// <summary>
        /// The inspector limits the random rotation amount to between 0 and 1.
        /// </summary>
        [Range(0, 1)]
        public float randomRotation;
        public bool snapToGround;
        public float randomPositionMinimum;
        public float randomPositionMaximum;
        public Vector3 positionOffset;
        public float randomScaleMinimum = 1;
        public float randomScaleMaximum = 1;
    }
}
