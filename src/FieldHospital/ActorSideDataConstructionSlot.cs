/*
 * Side data for a construction slot that exposes its serialized id and a list of buildable option
 * ids, which is created empty when the actor's owner is assigned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
	public class ActorSideDataConstructionSlot : ActorSideData
	{
		[SerializeField]
		private string id;

		private List<string> _buildableOptions;

		public string SlotID => id;

		public IEnumerable<string> BuildableOptions => _buildableOptions;

		public override void OnActorOwnerAssigned()
		{
			_ = Base.GameData.DUMMY_INT;
			_buildableOptions = new List<string>();
		}
	}
}
