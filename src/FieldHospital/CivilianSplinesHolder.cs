/*
 * Scene-wide singleton holding Inspector-configured spline paths, each linking a start building to
 * an end building.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital
{
    public class CivilianSplinesHolder : MonoSingleton<CivilianSplinesHolder>
    {
        [System.Serializable]
        public class PathWithStartAndEnd
        {
            public ActorBuilding startPoint;
            public BezierSpline4PointWide spline;
            public ActorBuilding endPoint;

            /// <summary>
            /// A path counts as usable only when its start, spline and end are all assigned.
            /// </summary>
            public bool IsValid => 
                startPoint != null &&
                spline != null &&
                endPoint != null;

        }

        [SerializeField] public List<PathWithStartAndEnd> pathsWithPoints;

    }
}
