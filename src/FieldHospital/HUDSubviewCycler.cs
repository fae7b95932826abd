/*
 * Highlights one subview in a row of subview buttons: ToggleSubviewImage turns on the side images
 * of the entry at the given index and turns off those of every other entry. Each
 * HUDSubviewCycleData, set in the inspector, holds a button and up to two optional images.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace FieldHospital
{
	public class HUDSubviewCycler : MonoBehaviour
	{
		[SerializeField]
		private List<HUDSubviewCycleData> subviewCycleDatas = new List<HUDSubviewCycleData>();

		public void Initialize()
		{
			
		}

		public void ToggleSubviewImage(int index)
		{
			for (int i = 0; i < subviewCycleDatas.Count; i++)
			{
				if(i == index)
				{
					// Only the selected entry's button parent has its layout rebuilt, immediately.
					// An index outside the list turns every entry off.
					LayoutRebuilder.ForceRebuildLayoutImmediate(subviewCycleDatas[i]._subviewButton.transform.parent.transform as RectTransform);
					subviewCycleDatas[i].ToggleSubviewImage(true);
				}
				else
				{
					subviewCycleDatas[i].ToggleSubviewImage(false);
				}
			}
		}
	}

	[Serializable]
	public class HUDSubviewCycleData
	{
		public GameObject _subviewButton;

		public GameObject _subviewImageLeft;

		public GameObject _subviewImageRight;

		public bool _enabledAtStart;

		public HUDSubviewCycleData(GameObject subviewButton, GameObject subviewImageLeft,  GameObject subviewImageRight, bool enabledAtStart)
		{
			this._subviewButton = subviewButton;
			this._subviewImageLeft = subviewImageLeft;
			this._subviewImageRight = subviewImageRight;
			this._enabledAtStart = enabledAtStart;
		}

		public void Initialize()
		{
			// Shows or hides the button according to _enabledAtStart.
			_subviewButton.SetActive(_enabledAtStart);
		}

		public void ToggleSubviewButton(bool toggle)
		{
			_subviewButton.SetActive(toggle);
		}

		public void ToggleSubviewImage(bool active)
		{
			// Either image may be unassigned, in which case it is skipped.
			if (_subviewImageLeft)
			{
				_subviewImageLeft.SetActive(active);
			}
			if (_subviewImageRight)
			{
				_subviewImageRight.SetActive(active);
			}
		}
	}
}
