using UnityEngine;
using System.Collections.Generic;

namespace Melravex.Graphic
{
	public class PathGenerator : MonoBehaviour
	{
		[System.Serializable]
		public class RiverPoint 
		{
			public Vector2 position;
			public float rotation;
			public float tangentLength;
			public float width;
			public float height;
			public float tangentHeight;

			/// <summary>
			/// Height is stored as negative z.
			/// </summary>
			public Vector3 positionHeight => new Vector3(position.x, position.y, -height);
		}

		[Header("Path")]
		public List<RiverPoint> points;
		public float displayDensity = 5;
		public bool constantWidth;
		const float TestDensity = 100f;

		/// <summary>
		/// Walks the Bezier chain and emits samples spaced about minDistance apart along its
		/// length, then returns the approximate total length. With fewer than two points, the lists
		/// stay empty and the result is 0.
		/// </summary>
		public float GetPathByDensity(out List<Vector3> positions, out List<Vector3> normals, out List<Vector3> tangents, float minDistance = 0.1f)
		{
			float length = 0;
			int c = points.Count;
			Vector3 lastPos = Vector3.zero;
			float dist = 0f;
			float dif = 0f;
			float nextDistance = 0f;
			float t;
			int pathTests = Mathf.RoundToInt(TestDensity);
			if (pathTests < 1)
			{
				pathTests = 1;
			}
			positions = new List<Vector3>(c * pathTests);
			normals = new List<Vector3>(c * pathTests);
			tangents = new List<Vector3>(c * pathTests);


			float step = pathTests;

			for (int i = 0; i < c - 1; i++)
			{
				Vector2 tangentDir = DegreeToVector2(points[i].rotation);
				Vector3 tangentA = new Vector3(tangentDir.x * points[i].tangentLength, tangentDir.y * points[i].tangentLength, -points[i].tangentHeight);

				Vector2 sideDir = DegreeToVector2(points[i].rotation + 90);
				Vector3 sideA = new Vector3(sideDir.x * points[i].width, sideDir.y * points[i].width, 0);

				tangentDir = DegreeToVector2(points[i + 1].rotation);
				// The second control point is pointB minus tangentB, so tangentB points along the
				// direction of travel into B.
				Vector3 tangentB = new Vector3(tangentDir.x * points[i + 1].tangentLength, tangentDir.y * points[i + 1].tangentLength, -points[i + 1].tangentHeight);

				sideDir = DegreeToVector2(points[i + 1].rotation + 90);
				Vector3 sideB = new Vector3(sideDir.x * points[i + 1].width, sideDir.y * points[i + 1].width, 0);

	            float lastT = 0;
				for (var j = 0; j <= pathTests; j++)
				{
					t = j / step;
					Vector3 pos =  bezierPoint(
						points[i].positionHeight,
						points[i + 1].positionHeight,
						points[i].positionHeight + tangentA,
						points[i + 1].positionHeight - tangentB,
						t
					);

					// Only the very first test point has no predecessor. A later segment's j == 0
					// repeats the previous end point, so its dif is 0.
					if (i != 0 || j != 0)
					{
						dif = Vector3.Distance(pos, lastPos);
					}

					if (dif > 0)
					{
						// dist is the fraction of the last step where the next sample falls. For
						// example, with length 2.0, dif 0.5 and nextDistance 2.1, dist is 0.2, so
						// the sample lies 20% of the way from lastT to t.
						dist = (nextDistance - length) / dif;
						while (dist < 1)
						{
							// Arc length is mapped back to t linearly within one test step. This
							// only approximates even spacing.
							float _t = Mathf.Lerp(lastT, t, dist);
							Vector3 sample = bezierPoint(
								points[i].positionHeight,
								points[i + 1].positionHeight,
								points[i].positionHeight + tangentA,
								points[i + 1].positionHeight - tangentB,
								_t
							);
							// Normal and tangent are blended linearly between the end vectors, not
							// taken from the curve's derivative.
							Vector3 normal = Vector3.Lerp(sideA, sideB, _t);
							Vector3 tangent = Vector3.Lerp(tangentA, tangentB, _t);
							positions.Add(sample);
							normals.Add(normal);
							tangents.Add(tangent);
							nextDistance += minDistance;
							dist = (nextDistance - length) / dif;
						}
					}

					lastPos = pos;
					lastT = t;
					length += dif;
				}

				// The final point is appended exactly, so the path always ends on it.
				if (i == c - 2) 
				{
					positions.Add(points[i + 1].positionHeight);
					normals.Add(sideB);
					tangents.Add(tangentB);
				}
			}



			return length;
		}

		/// <summary>
		/// This is a cubic Bezier by repeated lerp. tangentA and tangentB are control points, not
		/// directions.
		/// </summary>
		public static Vector2 bezierPoint(Vector2 pointA, Vector2 pointB, Vector2 tangentA, Vector2 tangentB, float t)
		{
			//A - B
			Vector2 ab_BC = Vector2.LerpUnclamped(pointA, tangentA, t);
			//We lerp between AB and BC
			Vector2 bc = Vector2.LerpUnclamped(tangentA, tangentB, t);
			//And CD
			Vector2 cd = Vector2.LerpUnclamped(tangentB, pointB, t);
			//This means to lerp between the AB and BC lerp progress we just calculated (t)
			Vector2 bcd_abc = Vector2.LerpUnclamped(ab_BC, bc, t);
			//and for the CD and BC lerp
			Vector2 cd_bc = Vector2.LerpUnclamped(bc, cd, t);
			//and finally, lerp between the two newly calculated values to get the final point.
			return Vector2.LerpUnclamped(bcd_abc, cd_bc, t);
		}

		public static Vector3 bezierPoint(Vector3 pointA, Vector3 pointB, Vector3 tangentA, Vector3 tangentB, float t)
		{
			//A - B
			Vector3 ab_BC = Vector3.LerpUnclamped(pointA, tangentA, t);
			//We lerp between AB and BC
			Vector3 bc = Vector3.LerpUnclamped(tangentA, tangentB, t);
			//And CD
			Vector3 cd = Vector3.LerpUnclamped(tangentB, pointB, t);
			//This means to lerp between the AB and BC lerp progress we just calculated (t)
			Vector3 bcd_abc = Vector3.LerpUnclamped(ab_BC, bc, t);
			//and for the CD and BC lerp
			Vector3 cd_bc = Vector3.LerpUnclamped(bc, cd, t);
			//and finally, lerp between the two newly calculated values to get the final point.
			return Vector3.LerpUnclamped(bcd_abc, cd_bc, t);
		}

		private static Vector2 RadianToVector2(float radian)
		{
			return new Vector2(Mathf.Cos(radian), Mathf.Sin(radian));
		}

		public static Vector2 DegreeToVector2(float degree)
		{
			return RadianToVector2(degree * Mathf.Deg2Rad);
		}

		public static Vector2 DegreeToVector3(float degree, float height)
		{
			return RadianToVector2(degree * Mathf.Deg2Rad);
		}
	}
}
