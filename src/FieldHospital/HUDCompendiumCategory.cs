/*
 * A collapsible compendium category whose children are listed in a serialized array. Its height is
 * its own base height plus, when expanded, the summed heights of its children, recursing through
 * nested categories. Initialize records the base height and assigns itself as parent to each
 * child. Collapsing also collapses child categories, and expanding shows only the children that
 * match the current platform.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class HUDCompendiumCategory : HUDCompendiumElement {
		[SerializeField] private string category;

		[SerializeField] private HUDCompendiumElement[] _childrenElements;

		public bool Toggled { get; private set; }


		private float baseHeight;

		
		public override float GetHeight() {
			float height = baseHeight;
			if (Toggled) {
				foreach (HUDCompendiumElement element in _childrenElements) {
					height += element.GetHeight();
				}
			}

			return height;
		}


		public override void Initialize(HUDScrollView parentView)
		{
			base.Initialize(parentView);

			baseHeight = base.GetHeight();

			foreach (HUDCompendiumElement element in _childrenElements)
			{
				element.AssignParent(this);
			}
		}


		public override void AssignParent(HUDCompendiumCategory category)
		{
			base.AssignParent(category);

			// A category placed under a collapsed parent starts collapsed too.
			if (!category.Toggled)
			{
				Toggle(false);
			}
		}


		public override void OnAction(string id)
		{
			Toggle(!Toggled);
		}


		public override void Deselect()
		{
			
		}


		public override void OnClick()
		{
			base.OnClick();
			Toggle(!Toggled);
		}


		protected override string GetHeader() {
			return category;
		}


		public void Toggle(bool state) {
			Toggled = state;
			foreach (HUDCompendiumElement element in _childrenElements) {
				if (!state && element is HUDCompendiumCategory childCategory) {
					childCategory.Toggle(false);
				}
				element.gameObject.SetActive(state && element.ShouldBeActive);
			}
		}
	}
}
