/*
 * Converts holder slots and building rooms to and from "parentIndex_childIndex" strings. When
 * reading one back, the parent index is searched among every player's actors. Example: "12_3"
 * resolves actor 12, then its slot or room 3.
 */
namespace FieldHospital
{
	using Base;

	public class SerializationHelperFH : SerializationHelper
	{
		public static string SerializeHolderSlot(HolderSlot slot)
		{
			var actorID = slot.Holder.Actor.Index;
			var slotID = slot.Index;
			return $"{actorID}_{slotID}";
		}
		
		public static HolderSlot DeserializeHolderSlot(string rawData)
		{
			var index = rawData.IndexOf('_');
			// A failed parse leaves 0 for that side.
			int.TryParse(rawData.Substring(0, index), out var actorID);
			int.TryParse(rawData.Substring(index + 1), out var slotID);

			var actor = FindActorOfAnyOwner(actorID);
			if (actor == null) return null;

			return actor.Holder.GetSlotByID(slotID);
		}
		
		public static string SerializeBuildingRoom(BuildingRoom room)
		{
			var actorID = room.Building.Index;
			var roomID = room.Index;
			
			return $"{actorID}_{roomID}";
		}
		
		public static BuildingRoom DeserializeBuildingRoom(string rawData)
		{
			var index = rawData.IndexOf('_');
			int.TryParse(rawData.Substring(0, index), out var parentID);
			int.TryParse(rawData.Substring(index + 1), out var roomID);
		
			var building = FindActorOfAnyOwner(parentID) as ActorBuilding;
			if (building == null) return null;
			
			return building.GetRoom(roomID, true);
		}

		/// <summary>
		/// Players are searched in index order and the first match wins; null is returned when no
		/// player owns the index.
		/// </summary>
		public static Actor FindActorOfAnyOwner(int actorID)
		{
			for (var p = 0; p < PlayersManager.PlayersCount; p++)
			{
				var player = PlayersManager.GetPlayerAgent(p) as PlayerGameAgent;
				if (player == null) continue;
				
				var actor = player.Actors.FindActorByIndex(actorID);
				if (actor)
				{
					return actor;
				}
			}

			return null;
		}
	}
}
