/*
 * A save worker that registers its six containers in a fixed order and offers cross-player
 * lookups. Each finder asks each player agent in turn and returns the first match, or null when
 * none has it.
 */
using Base;

namespace FieldHospital
{
    public class FHGameSaveWorker : GameSaveWorker
    {
        public FHGameSaveWorker()
        {
            AddContainer( new LevelGameSaveContainer() );
            AddContainer( new FSMGameSaveContainer() );
            AddContainer( new PlayersGameSaveContainer() );
            AddContainer( new ActorsGameSaveContainer() );
            AddContainer( new BuildingGameSaveContainer() );
            AddContainer( new BehavioursGameSaveContainer() );
		}
			
		public Actor FindActorByID(int index)
		{
			for (int i = 0; i < PlayersManager.PlayersCount; ++i)
			{
				PlayerGameAgent pl = PlayersManager.GetPlayerAgent(i) as PlayerGameAgent;
				if (pl != null)
				{
					Actor a = pl.Actors.FindActorByIndex(index, false);
					if (a) return a;
				}
			}

			return null;
		}

		public AIBehaviour FindBehaviourByID(int index)
		{
			for (int i = 0; i < PlayersManager.PlayersCount; ++i)
			{
				PlayerGameAgent pl = PlayersManager.GetPlayerAgent(i) as PlayerGameAgent;
				if (pl != null)
				{
					AIBehaviour ai = pl.Orders.FindBehaviourByID(index);
					if (ai != null) return ai;
				}
			}

			return null;
		}

		protected override string GetSaveHeader()
		{
			string levelName = MonoSingleton<GameFlowManager>.Instance.Level;
			int date = DayTimeController.FullDate;
			// The header joins the level name and the full date with '#'. For example, level "a"
			// on date 1042 gives "a#1042".
			return $"{levelName}#{date}";
		}
	}
}
