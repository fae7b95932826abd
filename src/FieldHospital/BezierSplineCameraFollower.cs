/*
 * Keeps this object on the point of a four-point spline nearest the RTS camera's audio listener,
 * recomputed about every 0.05 seconds.
 */
using UnityEngine;
using Base;

namespace FieldHospital
{
	public class BezierSplineCameraFollower : MonoBehaviour
	{
		[SerializeField] private BezierSpline4Point spline;

		private float _testTime;

		private void Update()
		{
			if(MonoSingleton<RTSCamera>.Instance == null)
			{
				return;
			}

			if(_testTime > Time.time)
			{
				return;
			}

			// The check time advances by a fixed step and is not reset from Time.time, so after a
			// gap it runs once per frame until it catches up.
			_testTime += 0.05f;
			FindBestPosition();
		}

		private void FindBestPosition()
		{
			transform.position = spline.FindClosestPoint(RTSCamera.AudioListenerPos, out _);
		}
	}
}
