/*
 * An event prerequisite that passes every artillery strike on to the base OnEvent, ignoring the
 * strike's position, target, index and type. The handler is removed in OnDestroy.
 */
using UnityEngine;

namespace FieldHospital
{
	public class SocialReactionPrerequisiteArtilleryStart : SocialReactionPrerequisiteEvent
	{
		public SocialReactionPrerequisiteArtilleryStart()
		{
			Events.Gameplay.Map.OnArtilleryStrike += ArtilleryStrike;
		}

		public override void OnDestroy()
		{
			Events.Gameplay.Map.OnArtilleryStrike -= ArtilleryStrike;
		}

		private void ArtilleryStrike(Vector3 pos, Actor target, int index, ArtilleryAttackController.StrikeType type)
		{
			OnEvent();
		}
	}
}
