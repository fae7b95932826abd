/*
 * Base for compendium list rows. Each row holds a platform tag and a header text, which is set
 * from GetHeader whenever the row is enabled. ShouldBeActive is true for rows tagged both, for
 * console rows while a gamepad is in use, and for PC rows otherwise.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
	public abstract class HUDCompendiumElement : HUDScrollElement
	{
		public enum PlatformDestination {both, PC, console}
		
		[SerializeField] private TextLocalised header;
		[SerializeField] private PlatformDestination platform;

		private HUDCompendiumCategory _parentCategory;


		protected abstract string GetHeader();


		public HUDCompendiumCategory Parent => _parentCategory;

		protected HUDCompendium Compendium => (ParentScrollView.ParentView as HUDCompendium);
		
		public PlatformDestination Platform => platform;


		public bool ShouldBeActive
		{
			get
			{
				if (platform == PlatformDestination.both)
				{
					return true;
				}

				if (PlayerAgentBase.GamepadInUse)
				{
					return platform == PlatformDestination.console;
				}

				return platform == PlatformDestination.PC;
			}
		}


		private void OnEnable()
		{
			header.SetText(GetHeader());
		}


		public virtual float GetHeight()
		{
			return ((RectTransform)transform).rect.height;
		}


		public virtual void AssignParent(HUDCompendiumCategory category)
		{
			_parentCategory = category;
            
			RectTransform myTransform = (RectTransform) transform;
			Vector2 compSize = myTransform.sizeDelta;

			// Rows are sized 25 units narrower than their parent category and start hidden under a
			// collapsed one.
			compSize.x = ((RectTransform) category.transform).rect.width - 25f;

			myTransform.sizeDelta = compSize;

			if (!category.Toggled)
			{
				gameObject.SetActive(false);
			}
		}
	}
}
