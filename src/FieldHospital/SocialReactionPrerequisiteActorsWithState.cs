/*
 * Met when the number of player 0's actors in a given state inside a given building lies strictly
 * between a parsed minimum and maximum.
 */
namespace FieldHospital
{
	public class SocialReactionPrerequisiteActorsWithState : NoActorsSocialReactionPrerequisite
	{
		private readonly float valueMax;
		private readonly float valueMin;
		private readonly string building;
		private readonly string state;
		public SocialReactionPrerequisiteActorsWithState(string actorsBuildings, string actorStates, string min, string max)
		{
			building = actorsBuildings;
			state = actorStates;
			// Bounds that fail to parse fall back to 0 and positive infinity, so with neither
			// bound set at least one actor is required. With a minimum of 2 and a maximum of 5,
			// only counts of 3 and 4 pass.
			if (!float.TryParse(min, out valueMin))
				valueMin = 0;
			
			if (!float.TryParse(max, out valueMax))
				valueMax = float.PositiveInfinity;
		}
		
		public override bool Meets()
		{
			int count = Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.CountActorsWithStateInBuilding(state, building);
			return count > valueMin && count < valueMax;
		}
	}
}
