/*
 * Drives the compendium list screen. On activation it clears the current entry, hides the
 * description and shows only the elements that match the active input platform. Picking an entry
 * shows it in the description panel and expands its ancestor categories. When the controller state
 * changes while an entry is shown, the view refreshes and, if that entry no longer fits the
 * platform, switches to its counterpart for the other platform. The element array is static,
 * filled in Initialize and cleared on destroy, so FindEntry returns null outside that span.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

using Base;
using UnityEngine.UI;

namespace FieldHospital
{
	public class HUDCompendium : HUDView
	{
		[SerializeField] private HUDCompendiumDescription description;
		[SerializeField] private HUDCompendiumSubconent subcontent;
		[SerializeField] private HUDScrollView scrollView;
		[SerializeField] private ScrollRect descriptionScroll;


		private static HUDCompendiumElement[] _elements;

		private HUDCompendiumEntry currentEntry;

		private List<HUDCompendiumSubconent> _subcontents = new List<HUDCompendiumSubconent>();

		protected override HUDControllableElement DefaultControl
		{
			get
			{
				if (currentEntry != null && currentEntry.Controllable != null)
				{
					return currentEntry.Controllable;
				}
				
				return base.DefaultControl;
			}
		}


		public override void Initialize()
		{
			base.Initialize();

			_elements = GetComponentsInChildren<HUDCompendiumElement>();
			_subcontents.Add(subcontent);
		}

		protected override void OnDestroy()
		{
			_elements = null;
		}

		
		protected override void OnActivate()
		{
			Base.Events.Generic.OnControllerStateChange += RefreshCompendiumView;

			currentEntry = null;
			description.Deactivate();
			RefreshCompendiums();
		}


		protected override void PostActivate()
		{
			base.PostActivate();

			scrollView.RefreshNavigation();
		}


		protected override void OnDeactivate()
		{
			Base.Events.Generic.OnControllerStateChange -= RefreshCompendiumView;
		}


		protected override void OnRefresh()
		{

		}

		
		public void OnEntryPicked(string entry)
		{
			HUDCompendiumEntry element = FindEntry(entry);

			if (element)
			{
				ShowCompendium(element, true);
			}
			// Selection is forced even when no entry matched, falling back to the base default
			// control.
			DefaultControl.ForceSelect();
		}


		public static HUDCompendiumEntry FindEntry(string entry)
		{
			if (_elements == null)
			{
				return null;
			}
			
			foreach (HUDCompendiumElement element in _elements)
			{
				if (element is HUDCompendiumEntry entryElement && entryElement.IsEntry(entry))
				{
					return entryElement;
				}
			}

			return null;
		}


		private void RefreshCompendiumView()
		{
			if (currentEntry == null)
			{
				return;
			}
			
			RefreshCompendiums();

			// Entries meant for both platforms, or still valid for the current one, need no swap.
			if (currentEntry.Platform == HUDCompendiumElement.PlatformDestination.both ||
				currentEntry.ShouldBeActive)
			{
				return;
			}
			

			HUDCompendiumEntry newEntry = currentEntry.OtherPlatform;

			if (newEntry.Parent) // Enable the category if any is assigned
			{
				newEntry.Parent.Toggle(true);
			}

			ShowCompendium(newEntry);
			DefaultControl.ForceSelect();
		}


		private void RefreshCompendiums()
		{
			// The first pass sets visibility by platform; the second reapplies each category's
			// toggle state so children of collapsed categories are hidden again.
			foreach(HUDCompendiumElement element in _elements)
			{
				element.gameObject.SetActive(element.ShouldBeActive);
			}

			foreach (HUDCompendiumElement category in _elements)
			{
				if (category is HUDCompendiumCategory element)
				{
					element.Toggle(element.Toggled);
				}
			}
		}


		public void ShowCompendium(HUDCompendiumEntry entry, bool toggleCatogory = false)
		{
			currentEntry = entry;
			description.ShowFromList(entry);

			if (toggleCatogory)
			{
				bool finished = false;

				HUDCompendiumCategory category = entry.Parent;

				// Walks up the parent chain expanding each category, so an entry nested two levels
				// deep opens both its category and that category's parent.
				while (!finished)
				{
					if (category == null)
					{
						finished = true;
						continue;
					}

					category.Toggle(true);

					category = category.Parent;
				}
			}
		}


		public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
		{
			// Input goes to the description first; only input it does not handle reaches the base
			// view.
			if (description.isActiveAndEnabled && description.TryInvokeInput(type, context))
			{
				return true;
			}

			return base.TryInvokeInput(type, context);
		}
	}
}
