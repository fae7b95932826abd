/*
 * Drives the enemy side of an assault: it spawns enemy soldiers, sends them against defended
 * nests, decides when each side may land a hit, and triggers retreat or defeat. The two sides
 * share a strike budget: InitializeAttack sets how many hits each side must take and the time
 * available. Tick spends that time and randomizes when the next hit on each side may land.
 * TryStrikeAt consults those timers and queues striker/target pairs, which OnTargetStruck settles.
 * Actor events keep the soldier list and the per-nest assignments current, and the cover helpers
 * pick waypoints for advancing soldiers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Base;
using Object = UnityEngine.Object;

namespace FieldHospital
{
	public class PlayerEnemyController : PlayerController<PlayerEnemy>, ICommunicateCallback
	{
		//Attacker spawning
		private List<ActorHuman> _attackers = new List<ActorHuman>();
		public List<ActorHuman> Attackers => _attackers;

		//Combat pairs (may be used to determine combat priority and enforce grace periods)
		private List<KeyValuePair<ActorHuman, ActorHuman>> _queuedCombatPairs = new List<KeyValuePair<ActorHuman, ActorHuman>>();

		//Assault variables
		private float timeRemaining;
		/// <summary>
		/// Hits still owed on the defending side, counted in combat power, so one defender may
		/// count for several.
		/// </summary>
		private int defendersToStrike = 0;
		/// <summary>
		/// Hits the enemy side can take before its morale breaks. The value -1 marks an organised
		/// retreat, and Tick starts the retreat whenever this is zero or less.
		/// </summary>
		private int attackersToStrike = 0;
		private bool attackersFleeing = false;
		/// <summary>
		/// Countdowns in whole time units until the next allowed hit on each side. A value below
		/// -10000 means "not yet rolled", and int.MaxValue means nothing is left to hit.
		/// </summary>
		private int nextStrikeAtPlayer = 0;
		private int nextStrikeAtEnemy = 0;
		private bool enemyWon = false;
		private bool attackAggressive = false;
		private bool attackInProgress = false;

		//POI management
		private List<Vector3> _poiReferencePositions = new List<Vector3>();
		private List<POINest> _allTargetPOIs = new List<POINest>();
		/// <summary>
		/// Enemy soldiers sent against each nest, in the order they were assigned.
		/// FetchPOIsIfNeeded gives every nest an entry, so lookups by nest do not fail.
		/// </summary>
		private Dictionary<POINest, List<ActorHuman>> _poiAttackers = new Dictionary<POINest, List<ActorHuman>>();
		private BestPOIComparer _bestPOIComparer = new BestPOIComparer();

		/// <summary>
		/// Retreat state says whether enemy increased attackers to strike value because of organized retreat (true value)
		/// </summary>
		private bool EnemyRetreating => attackersToStrike == -1;

		//Cover logic
		private AIBehaviourAttackerCoverHolder[] _coverHolders;
		private const float COVER_MIN_TIME = 5f;
		private const float COVER_MAX_TIME = 10f;
		private const float COVER_TIME_BASE_TIME_CAP = 30f;
		private float _coverSwitchChance = -1;

		private AIBehaviourAttackerCoverHolder[] CoverHolders
		{
			get
			{
				// Built lazily from buildings tagged for covers and rebuilt while the cache is
				// empty. The array order is what FindRandomCover uses to pick neighbouring covers.
				if (_coverHolders == null || _coverHolders.Length == 0)
				{
					List<ActorBuilding> holders = new List<ActorBuilding>();
					Player.Actors.GetAllBuildings(ref holders, "german_attack_covers");
					_coverHolders = new AIBehaviourAttackerCoverHolder[holders.Count];
					for (int i = 0; i < holders.Count; ++i)
					{
						_coverHolders[i] = holders[i].GetCurrentBehaviour<AIBehaviourAttackerCoverHolder>();
					}
				}

				return _coverHolders;
			}
		}

		private float CoverSwitchChance
		{
			get
			{
				// Negative means not loaded yet. The value is compared against a roll of 0–99, so
				// it acts as a percentage.
				if (_coverSwitchChance < 0)
				{
					_coverSwitchChance = GameConsts.Float("cover_switch_chance");
				}
				return _coverSwitchChance;
			}
		}

		public CallbackParam Param { get; private set; }

		public void OnCallback(string marker)
		{
		}

		public PlayerEnemyController(PlayerEnemy agent) : base(agent)
		{
		}

		public override void Initialize()
		{
			attackersToStrike = -1;
			enemyWon = false;
		}

		public override void Dispose()
		{
			Events.Actors.States.OnDeath -= OnActorDeath;
			Events.Actors.States.OnStatesChanged -= OnActorStateChange;
			Events.Actors.States.OnBecomeIdle -= OnActorIdle;
			Events.Gameplay.Combat.OnTargetStruck -= OnTargetStruck;
		}

		public override void OnEnable()
		{
			Events.Actors.States.OnDeath += OnActorDeath;
			Events.Actors.States.OnStatesChanged += OnActorStateChange;
			Events.Actors.States.OnBecomeIdle += OnActorIdle;
			Events.Gameplay.Combat.OnTargetStruck += OnTargetStruck;
		}

		public override void OnDisable()
		{
			Events.Actors.States.OnDeath -= OnActorDeath;
			Events.Actors.States.OnStatesChanged -= OnActorStateChange;
			Events.Actors.States.OnBecomeIdle -= OnActorIdle;
			Events.Gameplay.Combat.OnTargetStruck -= OnTargetStruck;
		}

		/// <summary>
		/// Actors are stored by their Index. A combat pair is written as "strikerIndex_targetIndex"
		/// and parsed back by splitting on '_'.
		/// </summary>
		public void GetCustomDataForSerialization(Dictionary<string, string> buffor)
		{
			buffor["ENEMY_TimeRemaining"] = SerializationHelper.SerializeFloat(timeRemaining);
			buffor["ENEMY_defendersToStrike"] = defendersToStrike.ToString();
			buffor["ENEMY_attackersToStrike"] = attackersToStrike.ToString();
			buffor["ENEMY_nextStrikeAtPlayer"] = nextStrikeAtPlayer.ToString();
			buffor["ENEMY_nextStrikeAtEnemy"] = nextStrikeAtEnemy.ToString();

			buffor["ENEMY_attackersCount"] = _attackers.Count.ToString();
			for(int i = 0; i < _attackers.Count;++i)
				buffor[$"ENEMY_Attacker_{i}"] = _attackers[i].Index.ToString();

			buffor["ENEMY_combatPairsCount"] = _queuedCombatPairs.Count.ToString();
			for (int i = 0; i < _queuedCombatPairs.Count; ++i)
				buffor[$"ENEMY_CombatPair_{i}"] = $"{_queuedCombatPairs[i].Key.Index}_{_queuedCombatPairs[i].Value.Index}";

			buffor["ENEMY_fleeing"] = attackersFleeing ? "1" : "0";
		}

		/// <summary>
		/// Any missing or unparsable entry is skipped. Actors that cannot be found are dropped, and
		/// restored soldiers and pairs are appended to the current lists.
		/// </summary>
		public void ApplyCustomDataForSerialization(Dictionary<string, string> buffor)
		{
			if (buffor.TryGetValue("ENEMY_TimeRemaining", out var value))
			{
				timeRemaining = SerializationHelper.DeserializeFloat(value);
			}

			if (buffor.TryGetValue("ENEMY_defendersToStrike", out value))
			{
				int.TryParse(value, out defendersToStrike);
			}

			if (buffor.TryGetValue("ENEMY_attackersToStrike", out value))
			{
				int.TryParse(value, out attackersToStrike);
			}

			if (buffor.TryGetValue("ENEMY_nextStrikeAtPlayer", out value))
			{
				int.TryParse(value, out nextStrikeAtPlayer);
			}

			if (buffor.TryGetValue("ENEMY_nextStrikeAtEnemy", out value))
			{
				int.TryParse(value, out nextStrikeAtEnemy);
			}

			if (buffor.TryGetValue("ENEMY_attackersCount", out string counterRaw))
			{
				int.TryParse(counterRaw, out int counter);
				for (int i = 0; i < counter; ++i)
				{
					if (buffor.TryGetValue($"ENEMY_Attacker_{i}", out value) == false)
					{
						continue;
					}

					if (int.TryParse(value, out int actorIndex))
					{
						ActorHuman attacker = Player.Actors.FindActorByIndex(actorIndex) as ActorHuman;
						if (attacker)
						{
							_attackers.Add(attacker);
						}

					}
				}
			}

			if (buffor.TryGetValue("ENEMY_combatPairsCount", out counterRaw))
			{
				int.TryParse(counterRaw, out int counter);
				for (int i = 0; i < counter; ++i)
				{
					if (buffor.TryGetValue($"ENEMY_CombatPair_{i}", out value) == false)
					{
						continue;
					}

					var split = value.Split('_');
					if (split.Length == 2 && int.TryParse(split[0], out int actorIndex0) && int.TryParse(split[1], out int actorIndex1))
					{
						ActorHuman attacker = ActorsGameSaveContainer.FindActorByIndex(actorIndex0) as ActorHuman;
						ActorHuman victim = ActorsGameSaveContainer.FindActorByIndex(actorIndex1) as ActorHuman;

						if (attacker && victim)
						{
							_queuedCombatPairs.Add(new KeyValuePair<ActorHuman, ActorHuman>(attacker, victim));
						}

					}
				}
			}

			if (buffor.TryGetValue("ENEMY_fleeing", out string retreatMode))
			{
				attackersFleeing = retreatMode != "0";
			}

			//Process added attackers
			if (attackersFleeing == false)
			{
				if (Attackers.Count > 0)
					attackInProgress = true;
			}
			else attackInProgress = false;
		}

		private void OnActorDeath(Actor actor, bool dispose)
		{
			ProcessActorHurt(actor);
		}

		private void OnActorStateChange(Actor actor)
		{
			if (!(actor is ActorHuman human) || human.IsHealthy())
			{
				return;
			}

			ProcessActorHurt(actor);
		}

		/// <summary>
		/// Handles death or loss of health for either side. Defenders are flagged for carrying at
		/// every nest where they hold a defender slot. Enemy soldiers are stopped and dropped from
		/// all tracking.
		/// </summary>
		private void ProcessActorHurt(Actor actor)
		{
			if (!(actor is ActorHuman human))
			{
				return;
			}

			//Perform required actions when combat actor's state changes affecting his ability to fight
			Actor containing = human.ActorContaining;
			if (containing)
			{
				// Enemy soldiers leave any container they are in. Other humans leave only when the
				// container is a nest building.
				if(human.Owner == 1 || (containing as ActorBuilding)?.IsType("poi") == true)
					containing.Holder.ActorLeave(human);
			}

			//Attempt to mark as wounded at every position where he was defending
			if (human.Owner != 1)
			{
				foreach (KeyValuePair<POINest, List<ActorHuman>> poiAttackers in _poiAttackers)
				{
					Actor poi = poiAttackers.Key.Building;
					if (poi.Holder.GetActorsReservedSlot(actor, SlotType.DefenderSlot) != null)
					{
						poi.GetCurrentBehaviour<AIBehaviourDefensivePointLoop>().MarkWoundedToCarry(human);
					}
				}

				return;
			}

			human.StopMoving();
			_attackers.Remove(human);
			RemoveFromPOIAttackers(human);
		}

		/// <summary>
		/// Settles the pair whose target was just hit. Dummy targets cost neither side anything. A
		/// defender reduces the defender budget and the player's "needCombatPower" by its combat
		/// power, at least 1, so power 3 costs 3. An enemy target reduces the enemy budget by 1.
		/// Pairs in which the actor was the striker are also discarded.
		/// </summary>
		private void OnTargetStruck(ActorHuman actor)
		{
			for (int i = 0; i < _queuedCombatPairs.Count; ++i)
			{
				if (_queuedCombatPairs[i].Value == actor)
				{
					if ((int)actor.GetParam("DummyAttacker") == 0)
					{
						if (_queuedCombatPairs[i].Value.Owner == 0)
						{
							int count = (int)_queuedCombatPairs[i].Value.GetParam("CombatPower");
							if (count < 1)
							{
								count = 1;
							}
							
							defendersToStrike -= count;
							((Base.PlayersManager.GetPlayerAgent() as PlayerHuman)!)
								.Metadata["needCombatPower"] -= count;
							Debug.Log($"Defenders to strike remaining: {defendersToStrike}");
							Events.Gameplay.Combat.OnDefenderLost.Invoke();
						}
						else attackersToStrike--;
					}

					// The index steps back so that the element shifted into this slot is still
					// checked.
					_queuedCombatPairs.RemoveAt(i--);
				}
				else if (_queuedCombatPairs[i].Key == actor)
				{
					_queuedCombatPairs.RemoveAt(i--);
				}
			}
		}

		/// <summary>
		/// Reassigns a soldier on this player's side that stopped acting. Unhealthy ones are
		/// dropped, and retreating ones are released from their nest and cover but not sent back
		/// in.
		/// </summary>
		private void OnActorIdle(Actor actor)
		{
			if (actor.Owner != Player.Index)
			{
				return;
			}

			ActorHuman human = actor as ActorHuman;
			if (human == null)
				return;
			if (_attackers.Contains(human) == false)
				return;

			if (human.IsHealthy() == false)
			{
				_attackers.Remove(human);
				human.StopMoving();
				return;
			}

			RemoveFromPOIAttackers(human);
			if (human.GetParam("IsRetreating") > 0)
				return;

			InitializePOIAttacker(human);
		}

		private void RemoveFromPOIAttackers(ActorHuman human)
		{
			// Skipped while a save is loading, so that restored assignments are not torn down
			// partway.
			if (GameSave.LoadPending)
			{
				return;
			}

			// A soldier is assigned to at most one nest, so the search stops at the first list
			// that holds him.
			foreach (KeyValuePair<POINest, List<ActorHuman>> poiAttacker in _poiAttackers)
			{
				if (poiAttacker.Value.Contains(human))
				{
					poiAttacker.Value.Remove(human);
					break;
				}
			}

			var covers = CoverHolders;
			for (var i = 0; i < covers.Length; i++)
			{
				var cover = covers[i];
				var holderSlot = cover.Holder.GetActorsReservedSlot(human);
				if (holderSlot)
				{
					holderSlot.Unreserve(human);
				}
			}
		}

		/// <summary>
		/// Starts an assault or adds to one already running. The enemy budget is moraleBreak
		/// percent of the spawned count, rounded up: 30 with 10 soldiers gives ceil(3.0) = 3 hits
		/// before retreat. An ongoing attack adds this to its remaining budget, and defendersToKill
		/// and time are always added.
		/// </summary>
		public void InitializeAttack(int attackersCount, int dummyAttackersCount, int defendersToKill, int moraleBreak, float combatTimeInHours, bool aggressive, List<string> spawners)
		{
			attackersFleeing = false;
			attackAggressive = aggressive;
			bool previousAttackOngoing = attackersToStrike > 0;

			int attackerMoraleBreakTotalDamage =
				Mathf.CeilToInt(moraleBreak * attackersCount * 0.01f);
			if (previousAttackOngoing)
				attackersToStrike += attackerMoraleBreakTotalDamage;
			else attackersToStrike = attackerMoraleBreakTotalDamage;

			//Spawn offensive & dummy attackers
			for (int x = 0; x < spawners.Count; x++)
			{
				ActorSpawner spawner = ActorSpawner.FindSpawner(spawners[x]);
				// Dividing by the spawners still left spreads the remainder onto the later ones.
				// For 10 soldiers over 3 spawners, the first gets 10/3 = 3, the second 7/2 = 3 and
				// the last 4/1 = 4.
				int attackers = attackersCount / (spawners.Count - x);
				int dummyAttackers = dummyAttackersCount / (spawners.Count - x);
				attackersCount -= attackers;
				dummyAttackersCount -= dummyAttackers;

				// In each spawner's batch, the first soldiers are real and the rest are dummies.
				// Dummies are flagged after their behaviour is created.
				for (int i = 0; i < attackers + dummyAttackers; ++i)
				{
					Vector3 position =
						MathUtility.GetSemiRandomPositionAround(spawner.transform.position, 1.25f, i);
					// Each spot is snapped to the navmesh within 5 units when possible. Otherwise
					// the raw offset position is used.
					if (NavMesh.SamplePosition(position, out var hit, 5f, int.MaxValue))
					{
						position = hit.position;
					}

					ActorHuman soldier = Player.Actors.CreateRandomActor("enemy_soldier");
					soldier.Warp(position);
					_attackers.Add(soldier);

					AIBehaviourAttackTarget behaviour =
						(Player.Orders.CreateBehaviour(BehaviourType.AttackTarget, soldier) as
							AIBehaviourAttackTarget)!;
					behaviour.aggressive = attackAggressive;

					if (i >= attackers)
					{
						soldier.SetParamModifier("DummyAttacker", 1.1f);
					}
				}
			}

			//Setup combat variables
			float attackDuration = combatTimeInHours * 60f;
			// The duration varies by ±20% around the nominal value: 2 hours gives 120, rolled
			// between 96 and 144.
			attackDuration = Random.Range(attackDuration * 0.8f, attackDuration * 1.2f);

			defendersToStrike += defendersToKill;
			timeRemaining += attackDuration;

			if (previousAttackOngoing == false)
			{
				// Puts both strike timers in the "not rolled" state, so the first hit attempt on
				// each side rolls a fresh delay.
				nextStrikeAtPlayer = nextStrikeAtEnemy = int.MinValue;
			}

			Events.Gameplay.Combat.OnAttack.Invoke();

			// Param is set before OnIssue fires, so listeners read the "started" prompt.
			Param = CallbackParamBuilder.Prepare
				.PromptCenter(CommunicateType.AttackStarted)
				.Create();

			Base.Events.Generic.Communicate.OnIssue.Invoke(this);
			attackInProgress = true;
		}

		public void Tick()
		{
			// Runs every tick, but ProcessEnemyRetreat does nothing unless an attack is in
			// progress and not already fleeing.
			if (attackersToStrike <= 0)
			{
				ProcessEnemyRetreat();
			}

			if (timeRemaining <= 0)
			{
				return;
			}

			int previousTimeRemainingAsInt = (int)timeRemaining;
			timeRemaining -= DayTimeController.TimeFlowDeltaTime;
			// The strike timers advance only when the integer part of the remaining time changes,
			// or when time runs out. For example, 10.3 falling to 9.8 advances them, but 9.8
			// falling to 9.2 does not.
			if (previousTimeRemainingAsInt == (int)timeRemaining && timeRemaining > 0f)
				return;

			if (nextStrikeAtPlayer > 0) nextStrikeAtPlayer--;
			if (nextStrikeAtEnemy > 0) nextStrikeAtEnemy--;

			// The enemy wins only once time is up, hits are still owed on defenders, and the local
			// player has no actors left running the defensive-point behaviour.
			if (timeRemaining <= 0f && defendersToStrike > 0 &&
			    (Base.PlayersManager.GetPlayerAgent() as PlayerHuman).Actors.CountActorsWithBehaviour(
				    BehaviourType.DefensivePointLoop, true) == 0)
			{
				ProcessEnemyWin();
			}
		}

		private void RandomizeNextStrikeAtPlayer()
		{
			RandomizeStrikeAt(ref nextStrikeAtPlayer, defendersToStrike, CountQueuedTargets(0));
		}

		private void RandomizeNextStrikeAtEnemy()
		{
			RandomizeStrikeAt(ref nextStrikeAtEnemy, attackersToStrike, CountQueuedTargets(1));
		}

		/// <summary>
		/// Sums the pending hits queued against one owner. Owner-0 targets count their combat
		/// power, at least 1, and every other target counts 1.
		/// </summary>
		private int CountQueuedTargets(int side)
		{
			int targetsCount = 0;
			for (int i = 0; i < _queuedCombatPairs.Count; ++i)
			{
				if (_queuedCombatPairs[i].Value.Owner == side)
				{
					int count = (int)_queuedCombatPairs[i].Value.GetParam("CombatPower");
					if (count < 1 || side != 0) //Only defenders have 'combat power'
					{
						count = 1;
					}

					targetsCount += count;
				}
			}

			return targetsCount;
		}

		/// <summary>
		/// Spreads the hits still unqueued evenly over the remaining time. With 100 time left, 5
		/// owed and 1 queued, the base gap is 100/4 = 25. It is then rolled as an integer from 20
		/// to 29, since the integer Random.Range excludes its upper bound. An unrolled marker takes
		/// the gap directly, and a live marker, possibly overdue, has the gap added.
		/// </summary>
		private void RandomizeStrikeAt(ref int nextStrikeMarker, int targetsToStrike, int queuedCount)
		{
			targetsToStrike -= queuedCount;

			if (targetsToStrike <= 0)
			{
				// Nothing is left to hit, so the timer is parked where the Tick countdown cannot
				// bring it to zero.
				nextStrikeMarker = int.MaxValue;
				return;
			}

			if (timeRemaining > 0f)
			{
				int min = (int)(timeRemaining / targetsToStrike);
				if (targetsToStrike > 1)
				{
					min = Random.Range(min * 4 / 5, min * 6 / 5);
				}

				if (nextStrikeMarker < -10000)
				{
					nextStrikeMarker = min;
				}
				else
				{
					nextStrikeMarker += min;
				}
			}
		}

		/// <summary>
		/// Dummy soldiers never land hits. A hit on a dummy is decided only by depth. A target with
		/// a pending pair can be hit only by its queued striker, so the budget is not spent twice
		/// on it.
		/// </summary>
		public bool TryStrikeAt(ActorHuman attacker, ActorHuman target)
		{
			if ((int)attacker.GetParam("DummyAttacker") > 0)
			{
				return false;
			}

			if (CheckHitForDummy(attacker, target))
			{
				return true;
			}

			//If target is already processing damage, don't process him twice
			for (int i = 0; i < _queuedCombatPairs.Count; ++i)
			{
				if (_queuedCombatPairs[i].Value == target)
				{
					return _queuedCombatPairs[i].Key == attacker;
				}
			}

			if (target.Owner != 0)
			{
				return CheckHitAgainstGermans(attacker, target);
			}
			else
			{
				return CheckHitAgainstAllies(attacker, target);
			}
		}

		/// <summary>
		/// Lets a hit through before its timer when the striker holds grace stacks, with chance
		/// GraceStacks / GraceStacksMax: 2 of 4 gives 50%. It is denied when every owed hit on that
		/// side is already queued, or when the target's side owes fewer hits than the other side.
		/// </summary>
		private bool CheckIfGraceStrike(ActorHuman attacker, ActorHuman target)
		{
			AIBehaviourCombatBase combatData = attacker.GetCurrentBehaviour<AIBehaviourCombatBase>();
			if (combatData.GraceStacksMax == 0)
			{
				return false;
			}

			//If no targets found (but some targets should be yet hit), grace hits is a way to guarantee the win without RNG
			if (target.Owner == 0)
			{
				if (defendersToStrike - CountQueuedTargets(0) == 0 || defendersToStrike < attackersToStrike)
				{
					return false;
				}
			}

			if (target.Owner == 1)
			{
				if (attackersToStrike - CountQueuedTargets(1) == 0 || attackersToStrike < defendersToStrike)
				{
					return false;
				}
			}

			float randomValue = Random.Range(0f, combatData.GraceStacksMax);
			return combatData.GraceStacks > randomValue;
		}

		/// <summary>
		/// A dummy target at depth 1 or less is always hit. Deeper dummies are hit with chance
		/// 1/depth, so depth 3 gives 1 in 3, and a dummy without the attack behaviour is always
		/// hit.
		/// </summary>
		private bool CheckHitForDummy(ActorHuman attacker, ActorHuman target)
		{
			if ((int)target.GetParam("DummyAttacker") > 0)
			{
				bool alwaysHitDummy = true;
				AIBehaviourAttackTarget attackTarget = target.GetCurrentBehaviour<AIBehaviourAttackTarget>(true);
				if (attackTarget != null)
				{
					int depth = attackTarget.CurrentDepth;
					if (depth <= 1)
					{
						alwaysHitDummy = true;
					}
					else
					{
						alwaysHitDummy = Random.Range(0, depth) == 0;
					}
				}

				return alwaysHitDummy;
			}

			return false;
		}

		/// <summary>
		/// Hits on owner-0 targets. The hit is allowed when the timer is due or a grace roll
		/// succeeds, and each accepted hit queues a pair and rolls the next delay.
		/// </summary>
		private bool CheckHitAgainstAllies(ActorHuman attacker, ActorHuman target)
		{
			if (defendersToStrike <= 0)
			{
				return false;
			}

			if (nextStrikeAtPlayer < -10000)
			{
				RandomizeNextStrikeAtPlayer();
			}

			if (nextStrikeAtPlayer <= 0 || CheckIfGraceStrike(attacker, target))
			{
				_queuedCombatPairs.Add(new KeyValuePair<ActorHuman, ActorHuman>(attacker, target));
				RandomizeNextStrikeAtPlayer();
				return true;
			}

			return false;
		}

		private bool CheckHitAgainstGermans(ActorHuman attacker, ActorHuman target)
		{
			// During an organised retreat, every hit on the enemy side is accepted.
			if (EnemyRetreating)
			{
				return true;
			}

			// While defender hits are still owed, the last hit on the enemy side is held back.
			if (defendersToStrike > 0 && attackersToStrike == 1)
			{
				return false;
			}

			if (nextStrikeAtEnemy < -10000)
			{
				RandomizeNextStrikeAtEnemy();
			}

			// Once time has run out, any remaining enemy-side hits are accepted immediately.
			if (nextStrikeAtEnemy <= 0 || CheckIfGraceStrike(attacker, target) || attackersToStrike > 0 && timeRemaining <= 0f)
			{
				_queuedCombatPairs.Add(new KeyValuePair<ActorHuman, ActorHuman>(attacker, target));
				RandomizeNextStrikeAtEnemy();
				return true;
			}

			return false;
		}

		public bool CanStrikeEnemySoon()
		{
			return nextStrikeAtEnemy <= 5;
		}

		/// <summary>
		/// Sends a soldier to the nearest nest that still has healthy occupants. If that nest
		/// already has soldiers assigned, it may divert him to a flanking nest that has fewer.
		/// </summary>
		private void InitializePOIAttacker(ActorHuman soldier)
		{
			FetchPOIsIfNeeded();
			_bestPOIComparer.ReferencePoint = soldier.transform.position;
			_allTargetPOIs.Sort(_bestPOIComparer);

			// The comparer sorts empty nests to the end, so an empty first nest means every nest
			// is empty. This case leads to the losing branch below. The method expects at least
			// one nest to exist.
			POINest targetPOI = _allTargetPOIs[0];

			//If we have attackers queued to the closest POI, we may want to prefer the second closest POI to try to flank the players
			if (_poiAttackers[targetPOI].Count > 0)
			{
				POINest flankPOI = null;
				//We add this because in edge cases they might be located at the very same position
				var targetPoiDirection = (targetPOI.transform.position - soldier.transform.position).normalized;
				for (int i = 1; i < _allTargetPOIs.Count; ++i)
				{
					//We do not want the player to flank POIs that are completely secure, it may fool with gameplay.
					// Also, player may not be prepared for such strategy
					if (_allTargetPOIs[i].Building.Holder.HealthyActorsInsideCount == 0)
					{
						continue;
					}
					var flankDirection = (_allTargetPOIs[i].transform.position - soldier.transform.position).normalized;
					// A dot product of at most 0.5 between unit directions means the flanking nest
					// lies at least 60 degrees away from the nearest one.
					if (Vector3.Dot(targetPoiDirection, flankDirection) <= 0.5f)
					{
						flankPOI = _allTargetPOIs[i];
						break;
					}
				}

				if (flankPOI && _poiAttackers[flankPOI].Count < _poiAttackers[targetPOI].Count)
				{
					targetPOI = flankPOI;
				}
			}

			if (targetPOI.Building.Holder.HealthyActorsInsideCount == 0)
			{
				MonoSingleton<GameManager>.Instance.ProcessPlayerLosing("GameOverReason_defenseLost");
				return;
			}

			AddAtackerAgainstPOI(soldier, targetPOI);
		}

		/// <summary>
		/// The first soldier at a nest targets only the building. Each later one targets the
		/// building and also the soldier assigned just before him, so arrivals form a chain.
		/// </summary>
		private void AddAtackerAgainstPOI(ActorHuman soldier, POINest poi)
		{
			List<ActorHuman> humans = _poiAttackers[poi];
			humans.Add(soldier);
			if (humans.Count == 1)
			{
				Player.Orders.CreateBehaviour(BehaviourType.AttackTargetMelee, soldier, null, poi.Building);
			}
			else
			{
				// The pooled lists go back to the pool right after the behaviour is created.
				List<Actor> actors = ObjectPool.GetFromGenericPool<List<Actor>>();
				List<Actor> targets = ObjectPool.GetFromGenericPool<List<Actor>>();

				actors.Add(soldier);
				targets.Add(poi.Building);
				targets.Add(humans[humans.Count - 2]);

				Player.Orders.CreateBehaviour(BehaviourType.AttackTargetMelee, actors, null, targets, null, null);

				ObjectPool.ReturnToGenericPool(actors);
				ObjectPool.ReturnToGenericPool(targets);
			}
		}

		/// <summary>
		/// Cached after the first successful fetch. If no nests are found, the fetch is retried on
		/// the next call.
		/// </summary>
		private void FetchPOIsIfNeeded()
		{
			if (_allTargetPOIs.Count > 0)
			{
				return;
			}

			PlayerGameAgent localPlayer = PlayersManager.GetPlayerAgent() as PlayerGameAgent;
			List<ActorBuilding> pois = ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
			localPlayer.Actors.GetAllBuildings(ref pois, "poi");
			foreach (ActorBuilding poi in pois)
			{
				POINest nest = poi.GetRoom() as POINest;
				if (nest)
				{
					_allTargetPOIs.Add(nest);
				}
			}

			ObjectPool.ReturnToGenericPool(pois);

			foreach (POINest poi in _allTargetPOIs)
			{
				_poiAttackers.Add(poi, new List<ActorHuman>());
			}
		}

		public void ProcessEnemyWin()
		{
			// Guard so the defeat event fires once per controller.
			if (enemyWon)
			{
				return;
			}

			enemyWon = true;
			Events.Gameplay.Combat.OnDefenseLost.Invoke();
		}

		/// <summary>
		/// Runs once per attack. Soldiers in a trench or already retreating are left alone. Every
		/// other soldier is flagged, stripped of behaviours until idle, and ordered to flee.
		/// Setting the budget to -1 makes later hits on the enemy side always succeed.
		/// </summary>
		private void ProcessEnemyRetreat()
		{
			if (!attackInProgress)
				return;
			if (attackersFleeing)
				return;
			attackersFleeing = true;

			attackersToStrike = -1;

			foreach (ActorHuman attacker in _attackers)
			{
				if (attacker.GetParam("InTrench") > 0)
				{
					continue;
				}

				//If has retrat param, he is already retreating.
				if (attacker.GetParam("IsRetreating") > 0)
				{
					continue;
				}

				attacker.SetParamModifier("IsRetreating", 1f);
				while (attacker.IsIdle == false)
				{
					attacker.ClearAndDisposeBehaviour();
				}

				Player.Orders.CreateBehaviour(BehaviourType.EnemyFlee, attacker);
			}

			Param = CallbackParamBuilder.Prepare
				.PromptCenter(CommunicateType.AttackEnded)
				.Create();

			Base.Events.Generic.Communicate.OnIssue.Invoke(this);
			Events.Gameplay.Combat.OnDefenseComplete.Invoke();
			attackInProgress = false;
		}

		#region Cover Handling

		/// <summary>
		/// Attempts to find a free cover at given depth
		/// </summary>
		/// <param name="depth">required depth</param>
		/// <param name="holder">reference holder used to pick next cover at random</param>
		/// <returns>Free cover object</returns>
		public HolderSlot FindFreeCoverAtDepth(int depth, ActorHolder holder)
		{
			// Stays on the holder's own cover unless the holder is not a cover or the percentage
			// roll asks for a switch. In either case the cover is swapped for a neighbour of the
			// holder.
			AIBehaviourAttackerCoverHolder refCover = FindCoverOfHolder(holder);
			bool randomCover = UnityEngine.Random.Range(0, 100) < CoverSwitchChance;
			if (refCover == null || randomCover)
			{
				refCover = FindRandomCover(holder).Actor.GetCurrentBehaviour<AIBehaviourAttackerCoverHolder>();
			}

			return refCover.GetCoverAtDepth(depth);
		}

		/// <summary>
		/// Attempts to find SoldierPathSpot of given slot
		/// </summary>
		/// <param name="slot">Slot to search with</param>
		/// <returns>Valid object containing given slot, otherwise null</returns>
		public SoldierPathSpot FindSpotOf(HolderSlot slot)
		{
			SoldierPathSpot foundSpot = null;
			foreach (AIBehaviourAttackerCoverHolder coverHolder in CoverHolders)
			{
				foundSpot = coverHolder.FindSpotOf(slot);
				if (foundSpot)
				{
					break;
				}
			}

			return foundSpot;
		}

		/// <summary>
		/// Gets random cover holder object
		/// </summary>
		/// <param name="reference">If set, the method will always try to get holder next to the given reference</param>
		/// <returns>AttackerCoverHolder instance</returns>
		public ActorHolder FindRandomCover(ActorHolder reference = null)
		{
			if (reference)
			{
				// Moves one step left or right in the cover array, clamped to its ends. A holder
				// at index 0 that steps left stays at 0, and an unknown holder (index -1) lands on
				// 0.
				int refIndex = System.Array.FindIndex(CoverHolders, c => c.Holder == reference);
				int step = Random.Range(0, 2) == 0 ? -1 : 1;
				refIndex += step;
				refIndex = Mathf.Clamp(refIndex, 0, CoverHolders.Length - 1);
				return CoverHolders[refIndex].Holder;

			}
			return CoverHolders[Random.Range(0, CoverHolders.Length)].Holder;
		}

		/// <returns>Max depth of given holder, if holder is not cover, the method returns 100</returns>
		public int GetMaxDepthOfCover(ActorHolder coverHolder)
		{
			AIBehaviourAttackerCoverHolder coverBehaviour = FindCoverOfHolder(coverHolder);
			if (coverBehaviour == null)
			{
				return 100;
			}

			return coverBehaviour.MaxDepth;
		}

		private AIBehaviourAttackerCoverHolder FindCoverOfHolder(ActorHolder holder)
		{
			foreach (AIBehaviourAttackerCoverHolder coverHolder in CoverHolders)
			{
				if (coverHolder.Holder == holder)
				{
					return coverHolder;
				}
			}

			return null;
		}
		#endregion

		public float GetCoverWaitTime(bool coverInRange)
		{
			// Out of range, the wait is a plain 5–10 roll. In range, it centres on 20% of the
			// remaining attack time, capped at 30. For example, 100 time left gives 20, so with a
			// roll of 7 the wait falls between 13 and 27.
			float time = UnityEngine.Random.Range(COVER_MIN_TIME, COVER_MAX_TIME);
			if (coverInRange == false)
			{
				return time;
			}

			//Remaining attack time * 20%
			float averageWait = timeRemaining *0.2f;
			if (averageWait > COVER_TIME_BASE_TIME_CAP)
			{
				averageWait = COVER_TIME_BASE_TIME_CAP;
			}
			return UnityEngine.Random.Range(averageWait - time, averageWait + time);
		}

		public Vector3 GetClosestPOIEntryPoint(Vector3 reference)
		{
			// Points are fetched once and reused. Ties in distance keep the earlier point.
			if (_poiReferencePositions.Count == 0)
			{
				POIEntryReference.GetAllPoints(ref _poiReferencePositions);
			}

			int best = 0;
			for (int i = 1; i < _poiReferencePositions.Count; ++i)
			{
				if (_poiReferencePositions[i].FlatSqrDistanceTo(reference) < _poiReferencePositions[best].FlatSqrDistanceTo(reference))
				{
					best = i;
				}
			}

			return _poiReferencePositions[best];
		}

		private class BestPOIComparer : IComparer<POINest>
		{
			public Vector3 ReferencePoint { get; set; }

			/// <summary>
			/// Orders nests with healthy occupants before empty ones, and occupied nests by flat
			/// squared distance to ReferencePoint, nearest first.
			/// </summary>
			public int Compare(POINest x, POINest y)
			{
				//Put destroyed nests at the end of the list. For some reason this happens when enemy arrives mid combat
				int xLeft = x.Building.Holder.HealthyActorsInsideCount;
				int yLeft = y.Building.Holder.HealthyActorsInsideCount;
				if (xLeft == 0 && xLeft == yLeft)
					return 0;
				if (xLeft == 0)
					return 1;
				if (yLeft == 0)
					return -1;

				float xDistance = x == null ? float.MaxValue : ReferencePoint.FlatSqrDistanceTo(x.transform.position);
				float yDistance = y == null ? float.MaxValue : ReferencePoint.FlatSqrDistanceTo(y.transform.position);
				return xDistance.CompareTo(yDistance);

			}
		}
	}
}
