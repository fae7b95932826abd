/*
 * Met when the actor is inside a building whose tier-free type matches one of the configured
 * names. Actors not contained in an ActorBuilding never pass.
 */
using System.Collections.Generic;

namespace FieldHospital
{
	public class SocialReactionPrerequisiteBuilding : SingleActorSocialReactionPrerequisite
	{
		private readonly List<string> buildings;
		public SocialReactionPrerequisiteBuilding(string[] targetBuildings)
		{
			buildings = new List<string>();
			// The names are copied into a list owned by this prerequisite.
			buildings.AddRange(targetBuildings);
		}
		
		public override bool Meets(ActorHuman actorHuman)
		{
			ActorBuilding building = actorHuman.ActorContaining as ActorBuilding;
			if (building == null)
				return false;
				
			for(int i = 0; i < buildings.Count; ++i)
				if(buildings[i] == building.TypeNoTier)
					return true;

			return false;
		}
	}
}
