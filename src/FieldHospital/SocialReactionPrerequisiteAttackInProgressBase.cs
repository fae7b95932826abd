/*
 * Keeps Met in step with player 0's meta parameters: Met is true while any of enemyAttack,
 * gasAttack or artilleryAttack equals 1.
 */
namespace FieldHospital
{
	public abstract class SocialReactionPrerequisiteAttackInProgressBase : SocialReactionPrerequisiteEvent
	{
		protected SocialReactionPrerequisiteAttackInProgressBase()
		{
			Events.Player.State.OnMetaParamChange += OnParamChange;
		}
		
		public override void OnDestroy()
		{
			Events.Player.State.OnMetaParamChange -= OnParamChange;
		}

		private void OnParamChange(string param)
		{
			// Changes to any other parameter are ignored, so Met keeps its value until one of
			// these three changes.
			if (param == "enemyAttack" || param == "gasAttack" || param == "artilleryAttack")
			{
				PlayerHuman human = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
				Met = human.Metadata["enemyAttack"] == 1 || human.Metadata["gasAttack"] == 1 ||
				      human.Metadata["artilleryAttack"] == 1;
			}
		}
	}
}
