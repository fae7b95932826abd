/*
 * HUD view with empty lifecycle hooks, where a serialized flag lets it refuse to be closed by the
 * back button.
 */
using UnityEngine;
namespace FieldHospital
{
	public class HUDAutoView : HUDView
	{
		[SerializeField]
		private bool blockBackButtonDeactivation;

		protected override bool AllowDeactivateWithBackButton
		{
			get
			{
				if (!blockBackButtonDeactivation)
				{
					return true;
				}
                // While blocking is on, the back button still works if an active subview has a
                // nested subview parent.
                if (SubViewActive && ActiveSubview.NestedSubviewParent != null)
                {
                    return true;
                }
                return false;
			}
		}

		protected override void OnActivate()
		{
		}

		protected override void OnDeactivate()
		{
		}

		protected override void OnRefresh()
		{
		}
	}
}
