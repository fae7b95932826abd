/*
 * A path generator variant that adds river mesh settings (division count, UV scale, minimum vertex
 * spacing) and the river path asset it targets; it declares only these fields.
 */
using UnityEngine;

namespace Melravex.Graphic
{
    public class RiverGenerator : PathGenerator
    {
        public int divisions;
        public Vector2 uvScale;
        public float minVertexDistance = 1f;
        public RiverPathAsset data;

    }
}
