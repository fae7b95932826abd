/*
 * Serializable group tying a building visual state to its construction, damage and working parent
 * objects and its colliders.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital {
	[System.Serializable]
	public class DamageStateObject {
		public BuildingVisualState state;
		public GameObject parent;
		public GameObject construction_state_parent;
		public GameObject damage_state_parent;
		public GameObject working_state_parent;
		public List<Collider> colliders;
	}
}
