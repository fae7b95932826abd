/*
 * A reappear state of type reappear_chem with a green outline; everything else is inherited.
 */
using UnityEngine;

namespace FieldHospital
{
	public class ActorStateReappearChem : ActorStateReappear
	{
		public override string Type => "reappear_chem";

		public override Color outlineColor => Color.green;
	}
}
