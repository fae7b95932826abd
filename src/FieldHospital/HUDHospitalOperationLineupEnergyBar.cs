/*
 * Colours one segment of a pooled energy bar. Initialize shows only the cap or middle image chosen
 * by type and tints it from a gradient sampled at a point derived from the total cost.
 */
using Base;

using System;

using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{

	/// <summary>
	/// Class <c>HUDHospitalOperationLineupEnergyBar</c> 
	/// Represents the energy bar used in the operation staff assignment screen
	/// </summary>
	public class HUDHospitalOperationLineupEnergyBar : MonoBehaviour, IAutoPoolable
	{
		[SerializeField] private Image leftCap;
		[SerializeField] private Image rightCap;
		[SerializeField] private Image middle;

		
		[SerializeField] private Gradient markerColorPalette;

		[SerializeField] [CustomVector2("Color Range", "min", "max")]
		private Vector2Int colorRange;

		public PoolableObject Poolable { get; private set; }

		public enum ImageType
		{
			Middle,
			Left,
			Right
		}

		public void Initialize(ImageType type, int totalCost)
		{
			Image activeImg = ((type == ImageType.Left) ?
				leftCap : (type == ImageType.Right) ? rightCap : middle);

			leftCap.gameObject.SetActive(activeImg == leftCap);
			rightCap.gameObject.SetActive(activeImg == rightCap);
			middle.gameObject.SetActive(activeImg == middle);

			// produces a value from 0 to 1 for the range 'colorRange'
			float evalPoint = (totalCost - colorRange.x);
			// The offset is divided by the y value: with range (10, 50) and cost 30, (30 - 10) /
			// 50 = 0.4; a cost of 5 clamps to 0 and 80 clamps to 1.
			evalPoint /= colorRange.y;
			evalPoint = Mathf.Clamp01(evalPoint);

			var color = markerColorPalette.Evaluate(evalPoint);

			activeImg.color = color;
		}

		public void AssignPoolable(PoolableObject poolable)
		{
			Poolable = poolable;
		}
	}
}
