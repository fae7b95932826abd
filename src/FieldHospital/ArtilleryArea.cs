/*
 * Describes a rectangular ground area taken from a box collider and picks random points on the
 * terrain inside it. GetCorners builds the four horizontal corners once and caches them.
 * GetRandomPos samples between the corners' x and z extremes and then lifts the point to the
 * terrain height.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class ArtilleryArea : MonoBehaviour
    {
        public enum ArtilleryAreaType
        {
            trenches,
            attackerZone
        }

        /// <summary>
        /// Filled once by GetCorners and then reused, so moving or rotating the collider's
        /// transform later does not change the corners.
        /// </summary>
        List<Vector3> _corners = new List<Vector3>();

        public List<Vector3> Corners => GetCorners();

        [SerializeField] ArtilleryAreaType type;
        [SerializeField] BoxCollider affectedArea;

        public BoxCollider AffectedArea => affectedArea;
        public ArtilleryAreaType AreaType => type;

        /// <summary>
        /// Corners come from the transform's position plus or minus its right and forward axes,
        /// scaled by half the collider size. For example, an unrotated size (4,1,2) at (10,0,5)
        /// gives (12,0,6), (8,0,6), (8,0,4) and (12,0,4).
        /// </summary>
        public List<Vector3> GetCorners()
        {
            if(_corners == null || _corners.Count == 0)
            {
                _corners.Clear();
                Vector3 halfScale = affectedArea.size * 0.5f;

                Vector3 pos = affectedArea.transform.position;
                Vector3 right = affectedArea.transform.right * halfScale.x;
                Vector3 forward = affectedArea.transform.forward * halfScale.z;

                _corners.Add(pos + right + forward);
                _corners.Add(pos - right + forward);
                _corners.Add(pos - right - forward);
                _corners.Add(pos + right - forward);
            }

            return _corners;
        }

        public Vector3 GetRandomPos()
        {
            if(Corners == null || Corners.Count == 0)
            {
                return Vector3.zero;
            }

            // because sometimes x value is bigger than z
            float xMax = Corners[0].x;
            float xMin = Corners[0].x;
            float zMax = Corners[0].z;
            float zMin = Corners[0].z;

            // All four corners are scanned because, on a rotated box, any corner may hold the
            // extreme x or z.
            foreach(var corner in Corners)
            {
                if(corner.x > xMax)
                {
                    xMax = corner.x;
                }

                if(corner.x < xMin)
                {
                    xMin = corner.x;
                }

                if(corner.z > zMax)
                {
                    zMax = corner.z;
                }

                if(corner.z < zMin)
                {
                    zMin = corner.z;
                }
            }

            Vector3 result = new(Random.Range(xMin, xMax), 0, Random.Range(zMin, zMax));

            var height = TerrainManager.GetHeightAtLoc(result);

            result = new Vector3(result.x, height, result.z);

            return result;
        }
    }
}
