/*
 * Controller for a PlayerDummy whose lifecycle hooks and Tick do nothing; OnActorIdle only returns
 * early for actors owned by other players.
 */
namespace FieldHospital
{
	public class PlayerDummyController : PlayerController<PlayerDummy>
	{
		public PlayerDummyController(PlayerDummy agent) : base(agent)
		{
		}

		public override void Initialize()
		{
		}

		public override void Dispose()
		{
		}

		public override void OnEnable()
		{
		}

		public override void OnDisable()
		{
		}

		private void OnActorIdle(Actor actor)
		{
			if(actor.Owner != this.Player.Index) return;
		}

		public void Tick()
		{
		}
	}
}
