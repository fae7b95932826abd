/*
 * Sends one human into the player's train station and then removes it from the game. First a
 * LeaveEnterHolder child part runs with the human as actor and the building named train_station,
 * owned by player agent 0, as side target. The second part kills the actor as soon as it fires and
 * reports finished right away.
 */
using Base;
using UnityEngine;
using System.Collections.Generic;
namespace FieldHospital
{
	public class AIBehaviourDespawnByTrain : AIBehaviour
	{
		private class PartWaitAndDespawn : Part<AIBehaviourDespawnByTrain>
		{
			public override void Fire()
			{
				base.Fire();
				Behaviour.Human.KillActor(true);
			}

			public override void Update()
			{
			}

			public override void RareUpdate()
			{
			}

			public override bool IsFinished()
			{
				return true;
			}
		}

		public override BehaviourType Type => BehaviourType.DespawnByTrain;

		private ActorHuman Human => actors[0] as ActorHuman;

		public AIBehaviourDespawnByTrain()
		{
			AddPart(new Part_ChildBehaviour(BehaviourType.LeaveEnterHolder));
			AddPart(new PartWaitAndDespawn());
		}

		protected override bool OnFire()
		{
			return true;
		}

		protected override void OnDispose()
		{
		}

		protected override bool GetActorForChildPart(int id, ref List<Actor> actors)
		{
			actors.Add(Human);
			return true;
		}

		/// <summary>
		/// The station is looked up fresh each time the child part asks for its side target.
		/// </summary>
		protected override bool GetSideActorForChildPart(int id, ref List<Actor> sidetargets)
		{
			ActorBuilding actorBuilding = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuilding("train_station");
			sidetargets.Add(actorBuilding);
			return true;
		}
	}
}
