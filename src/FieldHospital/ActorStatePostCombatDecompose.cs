/*
 * Does nothing while active; disposing the state sets ToBeDisposed on its actor, so the actor goes
 * with it.
 */
using System.Collections.Generic;

namespace FieldHospital
{
	public class ActorStatePostCombatDecompose : ActorStateEffect
	{
		public override string Type => "postCombatDecompose";

		protected override void OnFire(List<string> parameters)
		{
		}

		protected override void OnDispose()
		{
			Actor.ToBeDisposed = true;
		}

		protected override void OnRareUpdate(int count)
		{
		}
	}
}
