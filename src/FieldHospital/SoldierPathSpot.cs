/*
 * Marks a spot on a soldier path with a category and a depth. Child holder slots and the spawner
 * component are looked up on first access and cached.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
	[System.Serializable]
	public class SoldierPathSpot : MonoBehaviour
	{
		public enum Category
		{
			enemySpawn,
			enemyCover
		}

		[SerializeField]
		Category placeCategory;
		public Category PlaceCategory => placeCategory;

		[SerializeField]
		int pathDepth;
		public int PathDepth => pathDepth;

		/// <summary>
		/// Filled on first access only, so children added later are not seen.
		/// </summary>
		List<HolderSlot> slots = null;

		public List<HolderSlot> Slots
		{
			get
			{
				if (slots == null)
				{
					slots = new List<HolderSlot>(GetComponentsInChildren<HolderSlot>());
				}
				return slots;
			}
		}

		ActorSpawner spawner;
		public ActorSpawner Spawner
		{
			get
			{
				if (spawner == null)
				{
					spawner = GetComponent<ActorSpawner>();
				}
				return spawner;
			}
		}

		/// <summary>
		/// Editor context-menu action that sets the depth to the sibling index.
		/// </summary>
		[ContextMenu("SetDepth")]
		void SetDepth()
		{
			pathDepth = transform.GetSiblingIndex();
		}
	}
}
