/*
 * Runs a gas artillery attack: timed salves drop gas shells near the first player's units, and
 * each gas-type shell impact spawns a pooled gas cloud. The constructor spreads the salve times
 * over the first 40% of the attack's duration. Tick fires them in order, and the impact event
 * handler turns strikes into gas points. RareTick uses those gas points to wound healthy soldiers
 * until a combat-power budget is spent, and it can kill soldier dummies with a chance that grows
 * as the attack runs. The attack stays subscribed to impact events until AttackFinished is called,
 * and GetGasPointsData and GasAttackDataRaw let it be saved and rebuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FieldHospital
{
	public class GasAttack : ArtilleryAttackBase
	{
		private static readonly string GAS_POINT_POOL = "MAP_GasPoint";
		private List<GasPoint> gasPoints = new List<GasPoint>();

		public WoundedWeights wounds;

		public bool shouldAffectEnemy;
		public float minGasFogTime;
		public float maxGasFogTime;

		private List<float> salves = new List<float>();

		public GasAttack(ArtilleryArea artilleryArea, WoundedWeights wounds, int cpToAffect,
			bool shouldAffectEnemy, float duration, float minGasFogTime, float maxGasFogTime,
			int shellCountPerSalve, int salvesCount)
		{
			this.artilleryArea = artilleryArea;
			this.wounds = wounds;
			this.cpToAffect = cpToAffect;
			this.shouldAffectEnemy = shouldAffectEnemy;
			this.duration = duration;
			this.minGasFogTime = minGasFogTime;
			this.maxGasFogTime = maxGasFogTime;
			this.shellCountPerSalve = shellCountPerSalve;
			this.salvesCount = salvesCount;

			// Salves only cover the first 40% of the duration, leaving the rest for the fog to
			// act.
			InitSalves(salvesCount, duration * 0.4f);

			cpAffected = 0;
			timePassed = 0f;
			nextSalve = 0;

			PlayerHuman human = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			// Marks on the first player's metadata that a gas attack has happened.
			human.Metadata["gasAttack"] = 1;

			Events.Gameplay.Map.OnShellImpact += OnShellImpact;
		}

		public GasAttack(GasAttackDataRaw data)
		{
			artilleryArea = data.arA == null ? Base.MonoSingleton<ArtilleryAttackController>.Instance.GetArtilleryAreaByType(data.rTp) : data.arA;
			artilleryAreaType = data.rTp;
			wounds = new WoundedWeights(data.wnd);
			cpToAffect = data.cpT;
			shouldAffectEnemy = data.enm;
			duration = data.dur;
			cpAffected = data.cpA;
			timePassed = data.tim;
			nextSalve = data.neS;
			minGasFogTime = data.miF;
			maxGasFogTime = data.maF;
			shellCountPerSalve = data.shC;
			salvesCount = data.saC;
			InitSalves(salvesCount, duration * 0.4f);
			foreach (GasPoint.GasPointDataRaw gaPoint in data.gaP)
			{
				// Gas points saved with the attack are rebuilt from the pool, so clouds that were
				// active keep their state after loading.
				var gp = Base.ObjectPool.GetFromPool(GAS_POINT_POOL).GetComponent<GasPoint>();
				gp.SetFromSave(gaPoint);
				gasPoints.Add(gp);
			}

			// Removing the handler before adding it keeps a handler that is already subscribed
			// from being attached twice, which would spawn two gas points per impact.
			Events.Gameplay.Map.OnShellImpact -= OnShellImpact;
			Events.Gameplay.Map.OnShellImpact += OnShellImpact;
		}

		/// <summary>
		/// Must be called when the attack ends, or the handler stays attached and later gas-type
		/// impacts still spawn gas points for this attack.
		/// </summary>
		public void AttackFinished()
		{
			Events.Gameplay.Map.OnShellImpact -= OnShellImpact;
		}

		/// <summary>
		/// Fills salves with evenly spaced start times beginning at zero; for example, 4 salves
		/// over 40 seconds gives dt = 10 and times 0, 10, 20, 30. A count or duration of zero or
		/// less leaves the list empty, so Tick never fires.
		/// </summary>
		private void InitSalves(int salvesCount, float duration)
		{
			if (salvesCount <= 0)
				return;

			if (duration <= 0f)
				return;

			float dt = duration / salvesCount;

			for (int i = 0; i < salvesCount; ++i)
			{
				salves.Add(dt * i);
			}
		}

		public override void Tick()
		{
			base.Tick();

			if (salves.Count == 0)
				return;

			// At most one salve fires per tick, and nextSalve only moves forward, so each salve
			// time fires once.
			if (salves.Count - 1 >= nextSalve && salves[nextSalve] <= timePassed)
			{
				TryShot();
				nextSalve++;
			}
		}

		private void TryShot()
		{
			List<Actor> allActors = Base.ObjectPool.GetFromGenericPool<List<Actor>>();
			PlayerGameAgent player = Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			// Shells are aimed only at the first player's actors inside the artillery area; if
			// none are there, the salve is skipped but still counted by Tick.
			player.Actors.FilterActorsInArea(artilleryArea.Corners, ref allActors, true, false, true, "", true);
			if (allActors == null || allActors.Count == 0)
			{
				Base.ObjectPool.ReturnToGenericPool<List<Actor>>(allActors);
				return;
			}

			for (int i = 0; i < shellCountPerSalve; ++i)
			{
				Vector3 strikePos = allActors[Random.Range(0, allActors.Count - 1)].transform.position;

				var theta = Random.Range(0, 2 * Mathf.PI);
				var straightForward = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta));

				// The integer overload of Random.Range gives an offset of 35 to 44 units in a
				// random horizontal direction, so shells land near a unit rather than on it.
				Vector3 barrageOffset = straightForward * Random.Range(35, 45);
				// The strike is only announced here; the gas point is created later in
				// OnShellImpact when the impact event comes back with the gasPoint type.
				Events.Gameplay.Map.OnArtilleryStrike.Invoke(strikePos + barrageOffset, null, 0,
					ArtilleryAttackController.StrikeType.gasPoint);
			}

			Base.ObjectPool.ReturnToGenericPool<List<Actor>>(allActors);
		}

		public void RareTick()
		{
			TryApplyWounds();
		}

		private void SpawnGasPoint(Vector3 pos)
		{
			// Snaps the cloud to the terrain height at the impact point.
			pos.y = TerrainManager.GetHeightAtLoc(pos);

			GasPoint gasPoint = Base.ObjectPool.GetFromPool(GAS_POINT_POOL).GetComponent<GasPoint>();
			// Aims the cloud toward the nearest unit, turned a further -90 degrees around the
			// vertical axis.
			Quaternion rot = Quaternion.LookRotation((GetClosestUnitPos(pos) - pos).normalized) *
			                 Quaternion.Euler(0f, -90f, 0f);
			gasPoint.InitValues(UnityEngine.Random.Range(minGasFogTime, maxGasFogTime), 0f, pos,
				rot);
			gasPoints.Add(gasPoint);
		}

		/// <summary>
		/// Returns Vector3.zero when no candidate actors are in the area. Enemy actors are only
		/// included when shouldAffectEnemy is set and the area is not of the trenches type.
		/// </summary>
		private Vector3 GetClosestUnitPos(Vector3 shotPos)
		{
			Vector3 closestPos = Vector3.zero;

			List<Actor> targets = Base.ObjectPool.GetFromGenericPool<List<Actor>>();
			PlayerGameAgent player1 = Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
			player1.Actors.FilterActorsInArea(artilleryArea.Corners, ref targets, true, false, true, "", true);

			if (shouldAffectEnemy && artilleryAreaType != ArtilleryArea.ArtilleryAreaType.trenches)
			{
				PlayerGameAgent player2 = Base.PlayersManager.GetPlayerAgent(1) as PlayerGameAgent;
				player2.Actors.FilterActorsInArea(artilleryArea.Corners, ref targets, true, false, true, "", true);
			}

			if (targets == null || targets.Count == 0)
			{
				Base.ObjectPool.ReturnToGenericPool<List<Actor>>(targets);
				return closestPos;
			}

			closestPos = targets[0].transform.position;

			foreach (var target in targets)
			{
				if (Vector3.Distance(closestPos, shotPos) > Vector3.Distance(target.transform.position, shotPos))
				{
					closestPos = target.transform.position;
				}
			}

			Base.ObjectPool.ReturnToGenericPool(targets);
			return closestPos;
		}

		/// <summary>
		/// Results build up across all gas points, because targets is cleared only once at the
		/// start. Clouds that are being disposed of or cannot wound are skipped.
		/// </summary>
		public void FetchActorsInFog(bool fetchImportant, ref List<Actor> targets)
		{
			// Clear out the return list before use
			targets.Clear();
			List<Vector3> corners = Base.ObjectPool.GetFromGenericPool<List<Vector3>>();
			foreach (var gasPoint in gasPoints)
			{
				if (gasPoint.ToBeDispose)
					continue;

				if (!gasPoint.CanMakeWound)
					continue;

				corners.Clear();
				Vector3 size = gasPoint.AffectedArea.size;
				Vector3 position = gasPoint.AffectedArea.transform.position;
				Vector3 offsetRight = gasPoint.AffectedArea.transform.right * size.x;
				Vector3 offsetForward = gasPoint.AffectedArea.transform.forward * size.z;
				// The four corners of the rectangle covered by the cloud, on its own right and
				// forward axes.
				corners.Add(position + offsetRight + offsetForward);
				corners.Add(position - offsetRight + offsetForward);
				corners.Add(position - offsetRight - offsetForward);
				corners.Add(position + offsetRight - offsetForward);

				if (fetchImportant)
				{
					(Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FilterActorsInArea(corners,
						ref targets, true, false, false, "soldier", true);
				}
				else
				{
					(Base.PlayersManager.GetPlayerAgent(2) as PlayerGameAgent).Actors.FilterActorsInArea(corners, ref targets, true, true, false, "", true);
					if (this.shouldAffectEnemy)
						(Base.PlayersManager.GetPlayerAgent(1) as PlayerGameAgent).Actors.FilterActorsInArea(corners, ref targets, true, true, false, "", true);

					// Walking backwards lets RemoveAt run without skipping the entry that slides
					// into the freed index.
					for (int i = targets.Count - 1; i >= 0; --i)
					{
						ActorHuman human = targets[i] as ActorHuman;
						if (human == null)
						{
							targets.RemoveAt(i);
							continue;
						}

						if (human.IsSoldierDummy == false)
						{
							targets.RemoveAt(i);
						}
					}
				}
			}

			Base.ObjectPool.ReturnToGenericPool(corners);
		}

		private void TryApplyWounds()
		{
			// Fraction of the attack that has passed, turned into an intensity by the Bezier curve
			// below.
			float tLerp = timePassed / duration;
			float overTime = GetCPPercentageByDurationLerp(tLerp);

			List<Actor> availableCasualties = Base.ObjectPool.GetFromGenericPool<List<Actor>>();

			// Wounding continues only until the combat power removed reaches cpToAffect; each gas
			// point can claim at most one new healthy casualty per call.
			if (cpAffected < cpToAffect)
			{
				FetchActorsInFog(true, ref availableCasualties);
				for (int j = availableCasualties.Count - 1; j >= 0; --j)
				{
					if (!(availableCasualties[j] as ActorHuman).IsHealthy())
						availableCasualties.RemoveAt(j);
				}

				for (int i = 0; i < gasPoints.Count; ++i)
				{
					if (availableCasualties.Count == 0)
						break;

					var cpAffectedInThisItteration = 0;

					ActorHuman casualty = availableCasualties[Random.Range(0, availableCasualties.Count)] as ActorHuman;
					availableCasualties.Remove(casualty);

					if (casualty != null)
					{
						if (casualty.Owner == 0)
						{
							PlayerHuman sideOfConflict = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
							int needCombatPower = sideOfConflict.Metadata["needCombatPower"];
							int remainCp = needCombatPower - (int) casualty.GetParam("CombatPower");
							// Reduces the first player's needed combat power by the casualty's
							// combat power, clamped so it never goes below zero.
							sideOfConflict.Metadata["needCombatPower"] = remainCp >= 0 ? remainCp : 0;
						}
					}

					int cpLeft = cpToAffect - cpAffected;
					var casualtyCP = (int) casualty.GetParam("CombatPower");
					// The remaining budget is passed to the wound helper; -1 is passed when
					// nothing is left.
					WoundUtility.TryApplyWound(casualty, ArtilleryAttackController.GasAttacks.WoundWeights, cpLeft > 0 ? cpLeft : -1);
					var cpAfterApplication = (int) casualty.GetParam("CombatPower");

					if(cpAfterApplication - casualtyCP < 0)
					{
						cpAffectedInThisItteration = casualtyCP - cpAfterApplication;
					}else
					{
						cpAffectedInThisItteration = cpAfterApplication;
					}

					cpAffected += cpAffectedInThisItteration;

					if (cpAffected >= cpToAffect)
						break;
				}
			}

			FetchActorsInFog(false, ref availableCasualties);
			for (int i = 0; i < availableCasualties.Count; ++i)
			{
				ActorHuman casualty = availableCasualties[i] as ActorHuman;
				if (casualty.IsHealthy())
				{
					// Each healthy dummy in the fog dies with probability of half the curve value;
					// for example, a value of 0.5 gives a 25% chance per call.
					float chanceToDie = overTime / 2;
					if (Random.Range(0f, 1f) < chanceToDie)
						casualty.KillActor(false);
				}
			}

			Base.ObjectPool.ReturnToGenericPool<List<Actor>>(availableCasualties);
		}

		private float GetCPPercentageByDurationLerp(float durationLerp)
		{
			// Evaluates a cubic Bezier at the elapsed fraction and uses only its y component.
			return Base.MathUtility.CubeBezier(durationLerp, (float) 0.375, (float) 0.1, (float) -0.2, 1).y;
		}

		private void OnShellImpact(Vector3 pos, ArtilleryAttackController.StrikeType type)
		{
			if (type != ArtilleryAttackController.StrikeType.gasPoint)
				return;

			SpawnGasPoint(pos);
		}

		/// <summary>
		/// Snapshots every gas point, including ones marked for disposal, so the save can rebuild
		/// them.
		/// </summary>
		public GasPoint.GasPointDataRaw[] GetGasPointsData()
		{
			var rawData = new List<GasPoint.GasPointDataRaw>();
			foreach (var gpt in gasPoints)
			{
				rawData.Add(new GasPoint.GasPointDataRaw(gpt));
			}

			return rawData.ToArray();
		}
	}
}
