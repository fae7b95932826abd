/*
 * Applies one emissive colour to selected material slots of the object's MeshRenderer through a
 * property block, and records whether the result counts as lit.
 */
using UnityEngine;

namespace FieldHospital;

public class DayTimeBuildingLights : MonoBehaviour
{
	private static readonly int SHADER_EmissiveColor = Shader.PropertyToID("_EmissiveColor");

	[SerializeField]
	private int[] _materialIDsToUpdate;

	private Renderer renderer;

	private MaterialPropertyBlock mpb;

	public bool IsOn { get; private set; }

	private bool initialized { get; set; }

	private void Awake()
	{
		PrepareMaterialsList();
	}

	/// <summary>
	/// Guarded by initialized, so UpdateEmissive works even when called before this object's Awake.
	/// </summary>
	public void PrepareMaterialsList()
	{
		if (!initialized)
		{
			mpb = new MaterialPropertyBlock();
			renderer = GetComponent<MeshRenderer>();
			initialized = true;
		}
	}

	public void UpdateEmissive(Color emissiveColor)
	{
		PrepareMaterialsList();
		if (_materialIDsToUpdate.Length != 0)
		{
			mpb.SetColor(SHADER_EmissiveColor, emissiveColor);
			for (int i = 0; i < _materialIDsToUpdate.Length; i++)
			{
				// Each entry is a material index on the renderer, and the same block is applied to
				// every listed slot.
				renderer.SetPropertyBlock(mpb, _materialIDsToUpdate[i]);
			}
		}
		// Only exact black counts as off, so any other colour marks the building as lit.
		if (emissiveColor == Color.black)
		{
			IsOn = false;
		}
		else
		{
			IsOn = true;
		}
	}
}
