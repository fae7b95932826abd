/*
 * An event prerequisite that passes every artillery strike on to the base OnEvent, and sets Met
 * back to false when the artillery finished event fires. Both handlers are hooked in the
 * constructor and unhooked in OnDestroy.
 */
using UnityEngine;

namespace FieldHospital
{
	public class SocialReactionPrerequisiteArtilleryInProgress : SocialReactionPrerequisiteEvent
	{
		public SocialReactionPrerequisiteArtilleryInProgress()
		{
			Events.Gameplay.Map.OnArtilleryStrike += ArtilleryStarted;
			Events.Gameplay.Map.OnArtilleryFinished += ArtilleryFinished;
		}
		
		public override void OnDestroy()
		{
			Events.Gameplay.Map.OnArtilleryStrike -= ArtilleryStarted;
			Events.Gameplay.Map.OnArtilleryFinished -= ArtilleryFinished;
		}

		/// <summary>
		/// The strike's position, target, index and type are ignored; only the fact that a strike
		/// happened matters.
		/// </summary>
		private void ArtilleryStarted(Vector3 pos, Actor target, int index, ArtilleryAttackController.StrikeType type)
		{
			OnEvent();
		}
		
		private void ArtilleryFinished()
		{
			Met = false;
		}
	}
}
