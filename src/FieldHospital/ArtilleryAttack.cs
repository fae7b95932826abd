/*
 * Runs one artillery attack on an area over a set duration. The constructor splits a combat-power
 * budget into timed salves. Tick advances time, fires background shells every bgSalvesDelay
 * seconds, and fires at most one due salve per call. A salve picks untargeted soldiers in the area
 * until its share is met, raises a strike at each one, and records it in targets. CheckTargets
 * then resolves a hit on a recorded actor, applying a wound and adding the combat power lost to
 * cpAffected. The raw structs copy the full state, and the second constructor rebuilds an attack
 * from them.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class ArtilleryAttack : ArtilleryAttackBase
	{
		public struct SalveData
		{
			public int index;
			public int cpToAffect;
			public float shotTime;

			public SalveData(int index, int cpToAffect, float shotTime)
			{
				this.index = index;
				this.cpToAffect = cpToAffect;
				this.shotTime = shotTime;
			}

			public SalveData(SalveDataRaw data)
			{
				index = data.ind;
				shotTime = data.tSh;
				cpToAffect = data.cpT;
			}
		}

		public override bool ShouldBeFinished => timePassed >= duration;

		List<SalveData> salves = new List<SalveData>();
		int bgShellsPerSalve;
		float bgSalvesDelay;
		float timer;

		List<Actor> targets = new List<Actor>();

		/// <summary>
		/// Builds a fresh attack; the restore constructor below is the alternative path.
		/// </summary>
		public ArtilleryAttack(ArtilleryArea artilleryArea, int cpToAffect, float duration, int salves, int bgShellsPerSalve, float bgSalvesDelay)
		{
			this.artilleryArea = artilleryArea;
			artilleryAreaType = artilleryArea.AreaType;
			this.cpToAffect = cpToAffect;
			this.duration = duration;
			this.bgShellsPerSalve = bgShellsPerSalve;
			this.bgSalvesDelay = bgSalvesDelay;

			targets.Clear();
			InitSalves(cpToAffect, duration, salves);
			nextSalve = 0;
			cpAffected = 0;
			timePassed = 0f;

			(PlayersManager.GetPlayerAgent(0) as PlayerHuman).Metadata["artilleryAttack"] = 1;
		}

		public ArtilleryAttack(ArtilleryAttackDataRaw data)
		{
			// A snapshot without an area reference is resolved by area type through the
			// controller.
			artilleryArea = data.arA == null ? MonoSingleton<ArtilleryAttackController>.Instance.GetArtilleryAreaByType(data.rTp) : data.arA;
			artilleryAreaType = data.rTp;
			cpToAffect = data.cpT;
			duration = data.dur;
			cpAffected = data.cpA;
			timePassed = data.tim;
			nextSalve = data.neS;
			bgShellsPerSalve = data.shS;
			bgSalvesDelay = data.saD;

			foreach (var salve in data.slD)
			{
				salves.Add(new SalveData(salve));
			}

			targets.Clear();
			foreach (var target in data.trg)
			{
				targets.Add(target);
			}
		}

		public override void Tick()
		{
			// This timer is separate from timePassed. After a background volley it restarts from
			// the current frame's delta.
			timer += Time.deltaTime;
			if (timer >= bgSalvesDelay)
			{
				BackgroundShot();
				timer = 0;
				timer += Time.deltaTime;
			}

			base.Tick();

			// Compared against timePassed after base.Tick has advanced it. Only one salve fires
			// per Tick, so several overdue salves fire on consecutive frames.
			if (salves.Count > 0 && salves.Count - 1 >= nextSalve
			    && salves[nextSalve].shotTime <= timePassed)
			{
				TryShot(salves[nextSalve]);
				nextSalve++;
			}
		}

		void BackgroundShot()
		{
			for (int i = 0; i < bgShellsPerSalve; i++)
			{
				if (artilleryArea.GetRandomPos() != Vector3.zero)
				{
					Events.Gameplay.Map.OnArtilleryStrike.Invoke(artilleryArea.GetRandomPos(), null, 0, ArtilleryAttackController.StrikeType.strike);
				}
			}
		}

		/// <summary>
		/// Gives each salve the floor or ceiling of the average share, chosen at random and clamped
		/// to the budget left; the last salve takes whatever remains, so the shares always add up
		/// to cpToAffect. Example: 10 CP over 3 salves gives min 3 and max 4; picks of 4 and 4
		/// leave 2 for the last. Shot times are spread evenly, plus up to 5 s for every salve but
		/// the last, which is pulled up to 5 s earlier. With 60 s the times fall in 0–5, 20–25 and
		/// 35–40.
		/// </summary>
		void InitSalves(int cpToAffect, float duration, int salvesCount)
		{
			salves.Clear();
			// Returning here leaves the list empty, so Tick never fires a salve; it also avoids
			// dividing by zero salves.
			if (salvesCount == 0 || cpToAffect == 0)
			{
				return;
			}
			float avgCP = (float)cpToAffect / salvesCount;
			int minCP = Mathf.FloorToInt(avgCP);
			int maxCP = Mathf.CeilToInt(avgCP);

			int salvoCP = cpToAffect;
			float durationPerSalve = duration / salvesCount;

			for (int i = 0; i < salvesCount; i++)
			{
				int cp = Random.Range(0, 2) == 0 ? minCP : maxCP;

				if (salvoCP - cp < 0)
				{
					cp = salvoCP;
				}
				if (i == salvesCount - 1)
				{
					cp = salvoCP;
				}
				salvoCP -= cp;

				float salveShotTime = durationPerSalve * i + Random.Range(0.0f, 5.0f) * (salvesCount - 1 == i ? -1 : 1);
				salves.Add(new SalveData(i, cp, salveShotTime));
			}
		}

		/// <summary>
		/// maxCP is the sum of the shares of earlier salves. The salve is skipped when cpAffected
		/// already exceeds that sum by more than its own share. Example: shares 3, 3 and 4 with
		/// cpAffected 11 gives 11 - 6 = 5 &gt; 4 on the third salve.
		/// </summary>
		void TryShot(SalveData salve)
		{
			int maxCP = 0;
			for (int i = 0; i < salve.index; i++)
			{
				maxCP += salves[i].cpToAffect;
			}
			if (cpAffected - maxCP > salve.cpToAffect)
			{
				return;
			}

			if (cpToAffect - cpAffected <= 0)
			{ // to be sure that salve is not going to create infinite loop
				return;
			}

			// Both pooled lists are returned on the early exit and again at the end.
			List<Actor> actorsList = ObjectPool.GetFromGenericPool<List<Actor>>();
			List<Actor> reservedActorsList = ObjectPool.GetFromGenericPool<List<Actor>>();

			(PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FilterActorsInArea(artilleryArea.Corners, ref actorsList, true, false, true, "soldier", true);

			if (actorsList == null || actorsList.Count == 0)
			{
				ObjectPool.ReturnToGenericPool<List<Actor>>(actorsList);
				ObjectPool.ReturnToGenericPool<List<Actor>>(reservedActorsList);
				return;
			}

			int cpLeft = salve.cpToAffect;
			int accCP = 0;
			// Walks backwards so RemoveAt keeps lower indices valid. Reserving stops only once
			// cpLeft goes below zero, so the picks can exceed the share. Example: share 5 and
			// soldiers of 3 and 3 CP reserves both, 6 in total.
			for (int i = actorsList.Count - 1; i >= 0; i--)
			{
				if (targets.Contains(actorsList[i]))
				{
					actorsList.RemoveAt(i);
				}
				else
				{
					int soldierCP = (int) actorsList[i].GetParam("CombatPower");
					accCP += soldierCP;
					cpLeft -= soldierCP;
					reservedActorsList.Add(actorsList[i]);
					if (cpLeft < 0)
					{
						break;
					}
				}
			}
			
			foreach (Actor a in reservedActorsList)
			{
				Events.Gameplay.Map.OnArtilleryStrike.Invoke(a.transform.position, a, 0, ArtilleryAttackController.StrikeType.strike);
				targets.Add(a);
			}

			ObjectPool.ReturnToGenericPool<List<Actor>>(actorsList);
			ObjectPool.ReturnToGenericPool<List<Actor>>(reservedActorsList);
		}

		/// <summary>
		/// Returns true for any actor in targets. Once the budget is spent, it returns true with
		/// affectedCP 0 and no wound, and the actor stays in the list. Otherwise the wound is
		/// capped at the remaining budget, and a drop from 10 to 6 CP adds 4 to cpAffected.
		/// Non-human targets are removed with 0.
		/// </summary>
		public bool CheckTargets(Actor target, out int affectedCP)
		{
			affectedCP = 0;

			if (targets.Contains(target))
			{
				if (cpAffected >= cpToAffect)
				{
					return true;
				}

				var human = target as ActorHuman;
				if (human is object)
				{
					int preCP = (int)human.GetParam("CombatPower");
					int maxCP = cpToAffect - cpAffected;
					WoundUtility.TryApplyWound(human, MonoSingleton<ArtilleryAttackController>.Instance.WoundWeights, maxCP > 0 ? maxCP : -1);
					int postCP = (int)human.GetParam("CombatPower");
					if (postCP - preCP < 0)
					{
						affectedCP = (preCP - postCP);
					}
					else
					{
						affectedCP = postCP;
					}

					cpAffected += affectedCP;
				}

				targets.Remove(target);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Converts the salves for ArtilleryAttackDataRaw.
		/// </summary>
		ArtilleryAttack.SalveDataRaw[] GetSalvesData()
		{
			List<ArtilleryAttack.SalveDataRaw> list = new List<ArtilleryAttack.SalveDataRaw>();

			foreach (ArtilleryAttack.SalveData salveData in salves)
			{
				list.Add(new ArtilleryAttack.SalveDataRaw(salveData));
			}

			return list.ToArray();
		}

		Actor[] GetTargetsData()
		{
			return targets.ToArray();
		}

		/// <summary>
		/// Serializable snapshot of every field the restore constructor reads, under short names.
		/// </summary>
		[System.Serializable]
		public struct ArtilleryAttackDataRaw
		{
			public ArtilleryArea arA;
			public ArtilleryArea.ArtilleryAreaType rTp;

			public int cpT;

			public float dur;

			public int cpA;

			public float tim;

			public int neS;

			public int shS;

			public float saD;

			public ArtilleryAttack.SalveDataRaw[] slD;

			public Actor[] trg;

			public ArtilleryAttackDataRaw(ArtilleryAttack data)
			{
				arA = data.artilleryArea;
				rTp = data.artilleryAreaType;
				cpT = data.cpToAffect;
				dur = data.duration;
				cpA = data.cpAffected;
				tim = data.timePassed;
				neS = data.nextSalve;
				shS = data.bgShellsPerSalve;
				saD = data.bgSalvesDelay;
				slD = data.GetSalvesData();
				trg = data.GetTargetsData();
			}
		}

		[System.Serializable]
		public struct SalveDataRaw
		{
			public int ind;
			public int cpT;
			public float tSh;

			public SalveDataRaw(ArtilleryAttack.SalveData data)
			{
				ind = data.index;
				tSh = data.shotTime;
				cpT = data.cpToAffect;
			}
		}
	}
}
