/*
 * Makes an enemy run off the map. OnFire snaps the actor onto the navmesh within 100 units using
 * area mask 1, stops it and moves its weapon to the running holder. After a LeaveEnterHolder child
 * part, the main part heads for a navmesh point near a random spawner. It finishes on arrival or
 * after 180 rare updates, and disposing the behaviour marks the actor for disposal.
 */
using Base;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.AI;
namespace FieldHospital
{
	public class AIBehaviourEnemyFlee : AIBehaviour
	{
		private class Part_Main : Part<AIBehaviourEnemyFlee>
		{
			private Vector3 target;

			private int timeout;

			public override void Fire()
			{
				base.Fire();

				NavMeshHit hit;
				// Looks for a navmesh point within 10 units of the spawner, across all areas.
				NavMesh.SamplePosition(ActorSpawner.GetRandomSpawner().transform.position, out hit, 10f, int.MaxValue);
				this.target = hit.position;
				this.timeout = 180;
				Behaviour.Actor.MoveTo(this.target);
			}

			public override bool IsFinished()
			{
				// A squared distance below 1 means the actor is within 1 unit of the goal.
				return timeout <= 0 || Vector3.SqrMagnitude(this.target - Behaviour.Actor.transform.position) < 1f;
			}

			public override void RareUpdate()
			{
				timeout--;
				// Reissues the move when the actor has stalled, below 0.1 speed with no path being
				// computed.
				if (!(Behaviour.Actor.CurrentSpeed > 0.1f) && !Behaviour.Actor.Movement.PathPending)
				{
					Behaviour.Actor.MoveTo(target);
				}
			}

			public override void Update()
			{
			}
		}

		public override BehaviourType Type => BehaviourType.EnemyFlee;

		private ActorHuman Actor => actors[0] as ActorHuman;

		public AIBehaviourEnemyFlee()
		{
			AddPart(new Part_ChildBehaviour(BehaviourType.LeaveEnterHolder));
			AddPart(new Part_Main());
		}

		protected override void OnDispose()
		{
			// Guarded because Actor reads actors[0].
			if (actors.Count != 0)
			{
				Actor.ToBeDisposed = true;
			}
		}

		protected override bool OnFire()
		{
			NavMeshHit hit;
			NavMesh.SamplePosition(Actor.transform.position, out hit, 100f, 1);
			Actor.Warp(hit.position);
			Actor.StopMoving();
			Events.Actors.Equipment.OnWeaponEquip.Invoke(Actor, ActorSideDataWeapon.runningHolder);
			return true;
		}

		protected override bool GetActorForChildPart(int id, ref List<Actor> actors)
		{
			actors.Add(Actor);
			return true;
		}
	}
}
