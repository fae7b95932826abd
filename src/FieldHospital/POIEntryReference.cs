/*
 * Keeps a static list of enabled entry points and reports, for each one, the nearest position on
 * the navmesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace FieldHospital;

public class POIEntryReference : MonoBehaviour
{
    private static List<POIEntryReference> _references = new List<POIEntryReference>();

    private void OnEnable()
	{
		_references.Add(this);
	}

	private void OnDisable()
	{
		_references.Remove(this);
	}

	public static void GetAllPoints(ref List<Vector3> points)
	{
		foreach (POIEntryReference reference in _references)
		{
			// Samples within 10 units across all areas (mask int.MaxValue). Points with no navmesh
			// in range are skipped, and results are appended to the caller's list without clearing
			// it.
			if (NavMesh.SamplePosition(reference.transform.position, out var hit, 10f, int.MaxValue))
			{
				points.Add(hit.position);
			}
		}
	}
}
