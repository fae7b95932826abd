/*
 * A reappear state of type reappear_phys with a yellow outline; everything else is inherited.
 */
using UnityEngine;

namespace FieldHospital
{
	public class ActorStateReappearPhys : ActorStateReappear
	{
		public override string Type => "reappear_phys";

		public override Color outlineColor => Color.yellow;
	}
}
