/*
 * Fades each assigned CanvasGroup by writing the lerped value from the base class straight into
 * its alpha.
 */
using UnityEngine;

namespace FieldHospital
{
	public class HUDToggleEffectCanvasGroup : HUDToggleEffectLerp
	{
		protected override void Apply(float value)
		{
			for (int i = 0; i < this.groups.Length; i++)
			{
				this.groups[i].alpha = value;
			}
		}

		[SerializeField]
		private CanvasGroup[] groups;
	}
}
