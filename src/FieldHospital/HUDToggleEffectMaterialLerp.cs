/*
 * Animates a float shader property on the assigned material, or as a global shader float when no
 * material is set. The property ID is resolved once in Awake.
 */
using UnityEngine;

namespace FieldHospital
{
	public class HUDToggleEffectMaterialLerp : HUDToggleEffectLerp
	{
		protected override void Awake()
		{
			base.Awake();
			this._propertyID = Shader.PropertyToID(this.property);
		}

		protected override void Apply(float value)
		{
			if (this.material)
			{
				this.material.SetFloat(this._propertyID, value);
				return;
			}
			Shader.SetGlobalFloat(this._propertyID, value);
		}

		[SerializeField]
		private Material material;

		[SerializeField]
		private string property;

		private int _propertyID;
	}
}
