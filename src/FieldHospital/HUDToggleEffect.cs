/*
 * Base for HUD effects that are started by Activate, polled through IsReady and stopped by
 * ForceOff.
 */
using UnityEngine;

namespace FieldHospital
{
	public abstract class HUDToggleEffect : MonoBehaviour
	{
		public abstract bool IsReady { get; }

		public abstract void Activate();

		public abstract void ForceOff();
	}
}
