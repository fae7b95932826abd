/*
 * A scene singleton holding splines, each tied to two path spots. FindPathBetween returns the
 * first spline whose endpoints match the given pair in either order, or null.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
	public class SoldierSplinesHolder : MonoSingleton<SoldierSplinesHolder>
	{
		[System.Serializable]
		public class SoldierPathWithStartAndEnd
		{
			public SoldierPathSpot startPoint;
			public BezierSpline4PointWide spline;
			public SoldierPathSpot endPoint;

			/// <summary>
			/// The check ignores order, and also passes when both arguments equal a single
			/// endpoint.
			/// </summary>
			public bool IsBetweenPoitns(SoldierPathSpot p1, SoldierPathSpot p2)
			{
				if (p1 != startPoint && p1 != endPoint)
					return false;

				if (p2 != startPoint && p2 != endPoint)
					return false;

				return true;
			}
		}

		[SerializeField]
		List<SoldierPathWithStartAndEnd> pathsWithPoints;

		/// <summary>
		/// Returns null when there is no instance, when either spot is null, or when no entry
		/// matches.
		/// </summary>
		public static BezierSpline4PointWide FindPathBetween(SoldierPathSpot p1, SoldierPathSpot p2)
		{
			if (Instance == null)
				return null;

			if (p1 == null || p2 == null)
				return null;

			foreach (var pathWithPoints in Instance.pathsWithPoints)
			{
				if (pathWithPoints.IsBetweenPoitns(p1, p2))
				{
					return pathWithPoints.spline;
				}
			}
			return null;
		}
	}

}
