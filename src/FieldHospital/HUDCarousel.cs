#region Using Directives

using Base;

using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

#endregion

namespace FieldHospital
{
	/// <summary>
	/// Class <c>HUDCarousel</c>
	/// Wrap a <see cref="IViewElement{TData}"/> into a carousel of elements;
	/// Each carousel holds a collection of <typeparamref name="TData"/> items shown by the view element,
	/// and the index of the item we are engaging with.
	/// When looping, moving past the last item returns to the first one,
	/// and moving before the first item goes to the last one.
	/// </summary>
	/// <typeparam name="TData">the view element template type</typeparam>
	public class HUDCarousel<TData>
	{
		// the element we want to wrap
		private readonly IViewElement<TData> viewElement;
		
		// the elements we are engaging with
		private readonly List<TData> items; 
		
		// the index of the element we are engaging with
		private int currentIndex;
		/// <summary>
		/// Default when the list is empty or the index fell past the end.
		/// </summary>
		public TData CurrentItem { get; private set; }

		/// <summary>
		/// Constructor <c>HUDCarousel(IViewElement{TData} viewElement, bool loop = false)</c>
		/// </summary>
		/// <param name="viewElement">The element we want to wrap into a carousel</param>
		/// <param name="loop">Whether or not the carousel should loop infinatly</param>
		public HUDCarousel(IViewElement<TData> viewElement, bool loop = false)
		{
			this.viewElement = viewElement;
			Loop = loop;
			currentIndex = 0;
			items = new List<TData>(10);
		}

		/// <summary>
		/// Whether or not the carousel is infinite.
		/// </summary>
		public bool Loop { get; set; }
		/// <summary>
		/// Looping carousel with more than one item can move left, or
		/// currentIndex is greater than 0
		/// </summary>
		public bool LeftAvailable => (Loop && items.Count > 1) || !((currentIndex - 1)<0);
		/// <summary>
		/// Looping carousel with more than one item can move right, or
		/// currentIndex + 1 is less than the total count
		/// </summary>
		public bool RightAvailable => (Loop && items.Count > 1) || !((currentIndex + 1) >= items.Count);

		/// <summary>
		/// Clears every element inside the list of <see cref="items"/>, fills it with the new items and sets the <see cref="CurrentItem"/>
		/// </summary>
		/// <param name="newItems">The new list of items to replace the collection.</param>
		public void UpdateItemList(IEnumerable<TData> newItems)
		{
			items.Clear();
			items.AddRange(newItems);

			// find if we have a previously assigned item,
			// if it exists the 'currentIndex' is shifted to be the index of that item;
			// if the count is not greater than currentIndex we move back to the first item
			if (CurrentItem != null)
			{
				// Keeps the same item selected after a refresh even if it moved. For example, an
				// item going from index 2 to 0 sets currentIndex to 0.
				int index = items.IndexOf(CurrentItem);
				// If the item is gone, the old index stays, and whatever now sits there becomes
				// current.
				currentIndex = index >= 0 ? index : currentIndex;
			}


			// When the list is too short for currentIndex, the index goes back to 0 but
			// CurrentItem is cleared rather than set to items[0], so nothing is shown.
			if (items.Count > currentIndex)
			{
				currentIndex = Mathf.Clamp(currentIndex, 0, items.Count);
				CurrentItem = items[currentIndex];
			}
			else
			{
				currentIndex = 0;
				CurrentItem = default;
			}

			SetNewElement(CurrentItem);
		}

		/// <summary>
		/// Change <see cref="CurrentItem"/> to the next in the list,
		/// if the carousel is looped it will become the first in list, otherwise it will remain the last element
		/// </summary>
		public void MoveRight()
		{
			// With zero or one item, nothing moves and the view is not refreshed.
			if (items.Count <= 1) return;

			// Wraps past the end: with 3 items, index 2 goes to (3 + 2 + 1) % 3 = 0. Without Loop,
			// the clamp holds it at the last index.
			if (Loop) currentIndex = (items.Count + currentIndex + 1) % items.Count;
			else currentIndex = Mathf.Clamp(currentIndex + 1, currentIndex, items.Count - 1);

			SetNewElement(items[currentIndex]);
		}

		/// <summary>
		/// Change <see cref="CurrentItem"/> to the prior in the list,
		/// if the carousel is looped it will become the last in list, otherwise it will remain the first element
		/// </summary>
		public void MoveLeft()
		{
 			if (items.Count <= 1) return;

			// Adding Count keeps the dividend non-negative, since C# % keeps the sign. With 3
			// items, index 0 goes to (3 - 1) % 3 = 2.
			if (Loop) currentIndex = (items.Count + currentIndex - 1) % items.Count;
			else currentIndex = Mathf.Clamp(currentIndex - 1, 0, currentIndex);
			
			SetNewElement(items[currentIndex]);
		}

		private void SetNewElement(TData data)
		{
			CurrentItem = data;
			viewElement.UpdateVisuals(data);
			// For a value type TData this is never null, so the visuals always stay on.
			viewElement.ToggleVisuals(CurrentItem != null);
		}
	}
}
