/*
 * A HUD view that is interactible exactly when its assigned parent is, and falls back to the base
 * result, false, when it has no parent.
 */
using UnityEngine;
using UnityEngine.Events;

namespace FieldHospital
{
	public abstract class HUDViewChild : HUDViewBase
	{
		public override bool IsInteractible
		{
			get
			{
				if (!(this.Parent == null))
				{
					return this.Parent.IsInteractible;
				}
				return base.IsInteractible;
			}
		}

		public void AssignParent(HUDView parent)
		{
			this.Parent = parent;
		}

		private HUDView Parent;
	}
}
