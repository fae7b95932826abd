/*
 * Registers developer console commands that inspect and change actors, buildings, quests, scripted
 * events, time, weather, camera and player resources in a running game. Each command is a private
 * method tagged with DebugCommand. Arguments arrive as strings and are converted with the
 * inherited GetBoolValue, GetIntValue and GetFloatValue helpers. Overloads with fewer parameters
 * forward to a fuller one and pass default strings in place of the missing arguments. Commands
 * flagged true in their attribute take the console's selected GameObject first and resolve it to
 * an Actor, ActorHuman or ActorBuilding component. Output, the current selection and console
 * toggling all go through the shared _console, and several commands read private manager fields
 * through reflection by field name.
 */
using Base;
using static Base.GameData;
using FSM;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace FieldHospital
{
	/// <summary>
	/// Extends the base console command set; the inherited _console is the only state these
	/// commands share, used for output lines, the current selection and showing or hiding the
	/// console.
	/// </summary>
	public class DebugConsoleCommands : global::Base.DebugConsoleCommands
	{
		/// <summary>
		/// Hands the console to the base class, which exposes it to every command below as
		/// _console.
		/// </summary>
		public DebugConsoleCommands(DebugConsole console) : base(console)
		{
		}

		/// <summary>
		/// Prints only the base summary; the two-argument overload adds the full state and
		/// parameter dump when its flag is true.
		/// </summary>
		[DebugCommand("Get relevant information about a selected actor", true)]
		private void ActorGetInfo(GameObject pSelected)
		{
			// GetSelectedActor has already printed the error when it returns null, so nothing more
			// is printed here.
			Actor selectedActor = GetSelectedActor(pSelected);
			if (selectedActor) ListActorBaseInfo(selectedActor);
		}

		[DebugCommand("Get relevant information about a selected actor", true)]
		private void ActorGetInfo(GameObject pSelected, string bFull)
		{
			Actor selectedActor = GetSelectedActor(pSelected);
			if (!selectedActor) return;

			ListActorBaseInfo(selectedActor);

			if (GetBoolValue(bFull))
			{
				var states = selectedActor.States;

				// Only the keys of the parameter and modifier arrays are used; the printed values
				// are read again through GetParam by key rather than taken from the pairs.
				selectedActor.GetParamsForSerialization(out StringFloatPair[] parameters, out var parameterModifiers, out var autoValues);

				_console.AddLine("States:");
				foreach (var state in states)
					_console.AddLine($"{state.StateID}, time remaining: {state.RemainingTime}");
				
				// The dictionary removes duplicates, so a key found in both arrays prints once;
				// for example, a key present as a parameter and as a modifier is looked up and
				// listed a single time. Auto values are printed straight from their pairs and are
				// not checked against these keys.
				Dictionary<string, float> paramsDictionary = new Dictionary<string, float>();
				foreach (var param in parameters) if (!paramsDictionary.ContainsKey(param.key))paramsDictionary[param.key] = selectedActor.GetParam(param.key);
				foreach (var param in parameterModifiers) if (!paramsDictionary.ContainsKey(param.key))paramsDictionary[param.key] = selectedActor.GetParam(param.key);

				_console.AddLine("Parameters:");
				foreach (var param in paramsDictionary)
					_console.AddLine($"{param.Key}: {param.Value}");
				foreach (var param in autoValues)
					_console.AddLine($"{param.key}: {param.value}");

				// Only movable actors carry a spline, and the line is skipped when the name is
				// null or empty.
				if (selectedActor is ActorMovable movable)
				{
					if (!string.IsNullOrEmpty(movable.CurrentSplineName))
						_console.AddLine("Current spline name: " + movable.CurrentSplineName);
				}
			}
		}

		/// <summary>
		/// Writes the name and owner, then the index for vehicles, or the description, index,
		/// health and energy for humans. Translated state names and the current behaviour follow.
		/// An actor that is neither a vehicle nor a human gets only the name, states and behaviour
		/// lines.
		/// </summary>
		private void ListActorBaseInfo(Actor actor)
		{
			var vehicle = actor as ActorVehicle;
			var human = actor as ActorHuman;

			_console.AddLine($"Selected actor: {actor.name}. Owned by: {actor.Owner}");
			var stateIDs = new List<string>();
			actor.GetStateIDs(stateIDs);
			if (vehicle) _console.AddLine($"ActorID: {vehicle.Index}");
			if (human)
			{
				_console.AddLine(human.ToString());
				_console.AddLine($"ActorID: {human.Index}");
				// Health and Energy are divided by STAT_RESOLUTION for display, the same factor
				// ActorSetEnergy multiplies by when it sets energy; morale is printed as a fixed
				// n/a.
				_console.AddLine($"State: <color=red>Health: {human.Health / Actor.STAT_RESOLUTION}</color> <color=yellow>Energy: {human.Energy / Actor.STAT_RESOLUTION}</color> <color=blue>Morale: {"n/a"}</color>");
			}
			if (stateIDs.Count > 0)
			{
				string outString = "States: ";
				// Each entry is the localized name from GameData.Lang followed by the raw ID in
				// brackets, with commas only between entries; for example, IDs a and b give
				// "States: A(a), B(b)".
				for (int i = 0; i < stateIDs.Count; i++) outString += $"{GameData.Lang[stateIDs[i]]}({stateIDs[i]})" + (i < stateIDs.Count - 1 ? ", " : "");
				_console.AddLine(outString);
			}
			// The early return means CurrentBehaviour.CurrentPart is read only when a behaviour
			// exists.
			if (actor.CurrentBehaviour == null)
			{ _console.AddLine("Actor is idle"); return; }
			_console.AddLine($"Current actor behaviour: {actor.CurrentBehaviour}, part: {actor.CurrentBehaviour.CurrentPart}");
		}

		/// <summary>
		/// Tries an Actor component first, then the doctor row or patient card fallback. On failure
		/// it prints the error itself and returns null, so callers only need a null check.
		/// </summary>
		private Actor GetSelectedActor(GameObject pSelected)
		{
			Actor selectedActor = pSelected.GetComponent<Actor>();
			if (selectedActor == null) selectedActor = TryGetActorFromCard(pSelected);
			if (selectedActor == null)
			{
				_console.AddLine("Selected object is not an actor");
				return null;
			}
			return selectedActor;
		}

		/// <summary>
		/// One-argument form: spawns one unwounded actor with a random condition.
		/// </summary>
		[DebugCommand("Spawns 1 or more actors in the middle of the screen - unless it's obstructed", false)]
		private void ActorSpawn(string sJob)
		{
			ActorSpawn(sJob, "1", "0", "true");
		}
		[DebugCommand("Spawns 1 or more actors in the middle of the screen - unless it's obstructed", false)]
		private void ActorSpawn(string sJob, string nCount)
		{
			ActorSpawn(sJob, nCount, "0", "true");
		}
		[DebugCommand("Spawns 1 or more actors in the middle of the screen - unless it's obstructed", false)]
		private void ActorSpawn(string sJob, string nCount, string bWounded)
		{
			ActorSpawn(sJob, nCount, bWounded, "true");
		}
		[DebugCommand("Spawns 1 or more actors in the middle of the screen - unless it's obstructed", false)]
		private void ActorSpawn(string sJob, string nCount, string bWounded, string bRandom)
		{
			// The job must be a key of GameData.Units; this is checked before any raycast is made.
			if (!GameData.Units.HasKey(sJob))
			{
				_console.AddLine("Invalid job name - no actor found");
				return;
			}
			// A count of zero or below is rejected, so at least one actor is always created past
			// this point.
			var count = GetIntValue(nCount);
			if (count <= 0)
			{
				_console.AddLine("Invalid spawn count. Requires at least 1 actor to be spawned!");
				return;
			}
			bool wounded = GetBoolValue(bWounded);
			// One ray goes through the screen centre, up to 200 units, into the shared hit buffer.
			// Unity does not order the results of RaycastNonAlloc, so the first qualifying hit in
			// buffer order is used, and it need not be the nearest one.
			var hitsPool = ObjectPool.hitsPool;
			var hitCount = Physics.RaycastNonAlloc(RTSCamera.GameCamera.ScreenPointToRay(new Vector3(Screen.width / 2, Screen.height / 2)),
				hitsPool, 200f);
			Vector3 spawnPoint = Vector3.zero;
			bool hopSpawn = false;
			for (int i = 0; i < hitCount; i++)
			{
				NavMeshHit navMeshHit;
				// Only terrain hits count, and the hit point must lie within 10 units of walkable
				// NavMesh. The snapped NavMesh position becomes the spawn point, so actors start
				// on the mesh rather than at the raw hit point.
				if (hitsPool[i].collider is TerrainCollider && NavMesh.SamplePosition(hitsPool[i].point,
					out navMeshHit, 10f, Actor.WALKABLE_NAV_MESH))
				{
					spawnPoint = navMeshHit.position;
					hopSpawn = true;
					break;
				}
			}

			// Without a qualifying hit the command stops before any actor is created.
			if (!hopSpawn)
			{
				_console.AddLine("Spawn point obstructed, move camera to a better position");
				return;
			}

			// A true bRandom passes an empty condition string; false forces the physical_1
			// condition on every actor in the batch.
			var cond = GetBoolValue(bRandom) ? string.Empty : "physical_1";
			var player = PlayersManager.GetPlayerAgent<PlayerHuman>(PlayerID.Human);

			// Every actor in a batch shares the same spawn point: each is warped there and then
			// ordered to move to that same point, with zero as the second argument.
			for (int i = 0; i < count; i++)
			{
				var actor = player.Actors.CreateRandomActor(sJob, wounded, cond, null);
				actor.Warp(spawnPoint);
				actor.MoveTo(spawnPoint, 0);

				// An actor spawned inside a house volume gets the dontCarry modifier set to 0; any
				// other actor gets 1.
				bool doesntCarryDueInside = player.Actors.IsActorWithinHouseVolume(actor);

				actor.SetParamModifier("dontCarry", doesntCarryDueInside ? 0 : 1);

				_console.AddLine($"Spawned actor {actor}");
			}
		}

		/// <summary>
		/// Forwards with "0", so the actor is killed but not removed from the game.
		/// </summary>
		[DebugCommand("Kills a selected actor and completely removes it from the game if specified to do so", true)]
		private void ActorKill(GameObject pSelected)
		{
			ActorKill(pSelected, "0");
		}

		/// <summary>
		/// The slot name is parsed to SlotType ignoring case. An unknown slot, or a selection with
		/// no ActorBuilding, returns with no console output.
		/// </summary>
		[DebugCommand("Kill all actors in slots", true)]
		private void ActorKillSlots(GameObject pSelected, string sSlot)
		{
			var parsedSlot = System.Enum.TryParse(sSlot, true, out SlotType type);
			if (!parsedSlot) return;
			var building = pSelected.GetComponent<ActorBuilding>();
			if (!building) return;
			// The list is borrowed from the generic pool, filled by the holder with actors in that
			// slot, and handed back after the kills.
			var actors = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
			building.Holder.FetchActorsInsideWithJob(null, ref actors, type);
			foreach (var actor in actors)
				actor.KillActor();
			Base.ObjectPool.ReturnToGenericPool(actors);
		}

		[DebugCommand("Kills a selected actor and completely removes it from the game if specified to do so", true)]
		private void ActorKill(GameObject pSelected, string bDispose)
		{
			// Checks only for an Actor component directly; unlike ActorSetHealth, there is no
			// doctor row or patient card fallback.
			var actor = pSelected.GetComponent<Actor>();
			if (actor == null)
			{
				_console.AddLine("Selected object is not an actor");
				return;
			}

			bool remove = GetBoolValue(bDispose);

			// A true bDispose removes the actor as well as killing it. The message is written
			// before KillActor runs.
			if (remove)
				_console.AddLine($"Removed {actor.ToString()} from the game");
			else
				_console.AddLine($"Killed {actor.ToString()}");

			actor.KillActor(remove);
		}

		[DebugCommand("Heals actor and removes all states", true)]
		private void ActorHeal(GameObject pSelected)
		{
			var actor = pSelected.GetComponent<Actor>();
			var human = actor as ActorHuman;
			if (actor == null)
			{
				_console.AddLine("Selected object is not an actor");
				return;
			}

			// Each stat index in the loop receives HealthMax as its new value, with the third
			// argument true.
			for (var i = 0; i < (human ? 2: 1); i++) // skip energy on non-humans
				actor.ChangeStat(i, actor.HealthMax, true);

			// The IDs are copied into a separate list first, so removing states does not change
			// the collection that drives the loop.
			var statesIDs = new List<string>();
			actor.GetStateIDs(statesIDs);
			for (int i = 0; i < statesIDs.Count; i++)
				actor.RemoveState(statesIDs[i]);

			_console.AddLine($"Fully helaed {actor.ToString()}");
		}

		[DebugCommand("Sets actor's health to a given percentage", true)]
		private void ActorSetHealth(GameObject pSelected, string nPercentage)
		{
			// Accepts a selected actor, doctor row or patient card.
			var actor = pSelected.GetComponent<Actor>();
			if (actor == null) actor = TryGetActorFromCard(pSelected);
			if (actor == null)
			{
				_console.AddLine("Selected object is not an actor");
				return;
			}

			// nPercentage is a share of HealthMax, truncated to int; for example, HealthMax 10000
			// and "25" give 2500. Values outside 0 to 100 are passed on without clamping.
			var percantage = GetFloatValue(nPercentage);
			actor.ChangeStat((int)ActorStatType.Health, (int)(actor.HealthMax * percantage / 100), true);

			_console.AddLine($"Current health of {actor.ToString()} is <color=red>{actor.Health / Actor.STAT_RESOLUTION}</color>");
		}

		[DebugCommand("Sets actor's energy to a given value", true)]
		private void ActorSetEnergy(GameObject pSelected, string nValue)
		{
			var actor = pSelected.GetComponent<ActorHuman>();
			if (actor == null) actor = TryGetActorFromCard(pSelected);
			if (actor == null)
			{
				_console.AddLine("Selected object is not a human actor");
				return;
			}

			// nValue is in display units and is scaled by STAT_RESOLUTION before truncation; if
			// STAT_RESOLUTION were 100, "50" would become 5000.
			var value = GetFloatValue(nValue);
			actor.ChangeStat((int)ActorStatType.Energy, (int)(value * Actor.STAT_RESOLUTION), true);

			_console.AddLine($"Current energy of {actor.ToString()} is <color=yellow>{actor.Energy / Actor.STAT_RESOLUTION}</color>");
		}

		[DebugCommand("Removes actor's current behaviours and disposes them all. <color=yellow>WARNING: Use with caution, might break the game</color>", true)]
		private void ActorStop(GameObject pSelected)
		{
			var actor = pSelected.GetComponent<Actor>();
			if (actor == null)
			{
				_console.AddLine("Selected object is not an actor");
				return;
			}

			// The loop ends only when IsIdle reports true, so it depends on each Dispose changing
			// the actor's behaviour state. Each behaviour is logged before it is disposed.
			while(!actor.IsIdle)
			{
				_console.AddLine($"Disposing {actor.CurrentBehaviour.ToString()}...");
				actor.CurrentBehaviour.Dispose();
			}
			// Movable actors are then ordered to move to their own current position, with 0 as the
			// second argument.
			if (actor is ActorMovable) (actor as ActorMovable).MoveTo(actor.transform.position, 0f);
		}

		[DebugCommand("Applies a random state to the selected actor", true)]
		private void ActorHarm(GameObject pSelected)
		{
			// The int overload of Random.Range excludes its upper bound, so the index stays
			// between 0 and Length - 1.
			var keys = GameData.Injuries.Keys;
			ActorHarm(pSelected, keys[UnityEngine.Random.Range(0, keys.Length)]);
		}
		[DebugCommand("Applies a given state to the selected actor", true)]
		private void ActorHarm(GameObject pSelected, string sState)
		{
			// Requires an ActorHuman. The state name is passed to AddState without being checked
			// against any table.
			var actor = pSelected.GetComponent<ActorHuman>();
			if (actor == null)
			{
				_console.AddLine("Selected object is not an actor");
				return;
			}

			actor.AddState(sState);

			_console.AddLine($"Added state {sState} to {actor.ToString()}");
		}

		/// <summary>
		/// Resolves a UI row to its actor: a DoctorRow's Doctor first, then a PatientCard's
		/// Patient. Returns null when neither component is present or both give null.
		/// </summary>
		private ActorHuman TryGetActorFromCard(GameObject actorObject)
		{
			var doctorRow = actorObject.GetComponent<DoctorRow>();
			var actor = doctorRow != null ? doctorRow.Doctor : null;
			if (actor == null)
			{
				var patientCard = actorObject.GetComponent<PatientCard>();
				if (patientCard != null) actor = patientCard.Patient;
			}
			return actor;
		}

		[DebugCommand("Makes all currently living player's actors move faster. Unit is cm/s", false)]
		private void ActorsAddSpeed(string nAdd)
		{
			// The added amount is truncated to int before it is applied to the velocity modifier.
			// Each actor's base speed is then reset to its new maximum and its speed setting to 1,
			// so the change takes effect at once.
			var param = GetFloatValue(nAdd);
			var container = new List<ActorHuman>();
			PlayersManager.GetPlayerAgent<PlayerHuman>(PlayerID.Human).Actors.GetAllActorsWithJob("", ref container);
			foreach (var a in container)
			{
				a.ChangeParamModifer("velocity", (int)param);
				a.SetBaseMovementSpeed(a.GetMaxMovementSpeed());
				a.SetMovementSpeed(1);
			}
		}

		[DebugCommand("Sets a new destination for the actor to move to.", false)]
		private void ActorSetDestination(GameObject pSelected, string sString)
		{
			Actor actor = pSelected.GetComponent<Actor>();
			if (!actor)
			{
				_console.AddLine("Selected object is not an actor");
				return;
			}

			_console.AddLine($"Actor {actor.ToString()} will hopefully move in the future! {sString}");
		}

		[DebugCommand("List actors inside building", true)]
		private void ListActors(GameObject pSelected)
		{
			// A null job makes the filter below keep every actor.
			ListActors(pSelected, null);
		}
		[DebugCommand("List actors inside building", true)]
		private void ListActors(GameObject pSelected, string sJob)
		{
			var building = pSelected.GetComponent<Actor>();
			if (!building)
			{
				_console.AddLine($"Invalid building");
				return;
			}
			// Reads the private actorsInside field of ActorHolder by reflection; the name string
			// must match the declared field exactly, or GetField returns null.
			var field = typeof(ActorHolder).GetField("actorsInside", BindingFlags.Instance | BindingFlags.NonPublic);
			var inside = field.GetValue(building.Holder) as IEnumerable<ActorHuman>;

			// Actors are ordered by job, with a null job treated as an empty string so it sorts
			// first.
			var actorsInside = inside.Where((a) => { return sJob == null || a.Job == sJob; }).OrderBy((a) => { return a.Job ?? ""; });

			_console.AddLine($"Actors inside {building} with {sJob} job:");
			foreach (var a in actorsInside)
				_console.AddLine($"{a} ({a.CurrentBehaviour?.Type ?? 0})");
		}

		[DebugCommand("Changes building damage state to 0-3. 0 = normal, 3 = destroyed", true)]
		private void ChangeBuildingDamageState(GameObject pSelected, string nState)
		{
			var building = pSelected.GetComponent<ActorBuilding>();
			if (!building)
			{
				_console.AddLine($"Invalid building");
				return;
			}

			// The integer is cast straight to BuildingDamageState with no range check; the
			// attribute text gives 0 to 3 as the meaningful values.
			var state = GetIntValue(nState);

			building.SetDamageState((BuildingDamageState) state);
		}

		[DebugCommand("Shows current behaviours of actors of the given player", false)]
		private void DebugAIBehaviours(string nPlayer, string bToggle)
		{
			// Defaults leave both behaviour parts and the behaviour stack hidden.
			DebugAIBehaviours(nPlayer, bToggle, "0", "0");
		}
		[DebugCommand("Shows current behaviours of actors of the given player", false)]
		private void DebugAIBehaviours(string nPlayer, string bToggle, string bToggleParts)
		{
			DebugAIBehaviours(nPlayer, bToggle, bToggleParts, "0");
		}
		[DebugCommand("Shows current behaviours of actors of the given player", false)]
		private void DebugAIBehaviours(string nPlayer, string bToggle, string bToggleParts, string bToggleStack)
		{
			var playerID = GetIntValue(nPlayer);
			var toggle = GetBoolValue(bToggle);
			var toggleParts = GetBoolValue(bToggleParts);
			var toggleStack = GetBoolValue(bToggleStack);

			// enabled, BEHAVIOURS_showParts and BEHAVIOURS_showStack are set on this player's
			// debugger. ActorDebugger.state is static, so the behaviours or stats mode applies to
			// every player's debugger, and the last command issued decides it.
			var debugger = EnsureDebuggerExists(playerID);
			debugger.enabled = toggle;
			debugger.BEHAVIOURS_showParts = toggleParts;
			debugger.BEHAVIOURS_showStack = toggleStack;
			ActorDebugger.state = ActorDebugger.DebugState.Behaviours;
		}

		[DebugCommand("Toggles aibehaviour debugging idle showing on/off", false)]
		private void ToggleIdleDebugAIBehaviours(string bToggle)
		{
			// A static flag, shared by every ActorDebugger instance.
			ActorDebugger.BEHAVIOURS_showIdle = GetBoolValue(bToggle);
		}

		[DebugCommand("Toggles aibehaviour parts skipping", false)]
		private void ToggleSkippingDebugAIBehaviours(string bToggle)
		{
			// Also a static flag shared by all debuggers.
			ActorDebugger.BEHAVIOURS_allowSkip = GetBoolValue(bToggle);
		}

		[DebugCommand("Shows current stats of actors of the given player", false)]
		private void DebugActorStats(string nPlayer, string bToggle)
		{
			var playerID = GetIntValue(nPlayer);
			var toggle = GetBoolValue(bToggle);

			// Switches the shared static mode to stats, which also changes any debugger left in
			// behaviours mode.
			var debugger = EnsureDebuggerExists(playerID);
			debugger.enabled = toggle;
			ActorDebugger.state = ActorDebugger.DebugState.Stats;
		}

		/// <summary>
		/// Gets the ActorDebugger on the player's object, or adds one on first use, so repeated
		/// commands reuse the same component.
		/// </summary>
		private ActorDebugger EnsureDebuggerExists(int playerID)
		{
			var player = PlayersManager.GetPlayerAgent(playerID) as PlayerAgent;
			var debugger = player.GetComponent<ActorDebugger>();
			if (debugger == null)
				debugger = player.gameObject.AddComponent<ActorDebugger>();
			return debugger;
		}

		[DebugCommand("Lists all rooms in the building", true)]
		private void BuildingListRooms(GameObject pSelected)
		{
			var building = pSelected.GetComponent<ActorBuilding>();
			if (building == null)
			{
				_console.AddLine("Invalid building");
				return;
			}
			// The true argument includes inactive rooms. The displayed tier is UpgradeTier + 1 for
			// active rooms and 0 for inactive ones; for example, an active room at UpgradeTier 0
			// shows as tier 1.
			var rooms = building.GetComponentsInChildren<BuildingRoom>(true);
			_console.AddLine((rooms.Length == 0 ? $"{pSelected.name} has no rooms (which is bad)!" : $"{pSelected.name} has following rooms:"));
			foreach (var room in rooms)
			{
				int readableIndex = room.gameObject.activeInHierarchy ? room.UpgradeTier + 1 : 0;

				_console.AddLine($"{room.BuildingID} at tier {readableIndex}");
			}
		}

		[DebugCommand("Toggles the upgrade tier of a given room in a building", true)]
		private void BuildingUpgradeRoom(GameObject pSelected, string sRoomID, string nTier)
		{
			var building = pSelected.GetComponent<ActorBuilding>();
			if (building == null)
			{
				_console.AddLine("Invalid building");
				return;
			}

			// The room array comes from the same child search as BuildingListRooms, so numeric IDs
			// follow that list's order.
			var rooms = building.GetComponentsInChildren<BuildingRoom>(true);
			BuildingRoom selectedRoom = null;

			// Numeric input always takes the index path, so a room can be matched by BuildingID
			// only when that ID does not parse as an integer.
			if (int.TryParse(sRoomID, out var index))
				selectedRoom = rooms[index];
			else
			{
				if (rooms.Length > 0)
					selectedRoom = rooms.FirstOrDefault((room) => { return room.BuildingID == sRoomID; });
			}

			if (selectedRoom == null)
			{
				_console.AddLine("No room " + sRoomID + " found in building");
				return;
			}

			// An inactive room is activated first. nTier is then turned from the 1-based tier
			// shown by BuildingListRooms into a 0-based tier, so "2" sets UpgradeTier 1.
			if (!selectedRoom.gameObject.activeSelf) selectedRoom.gameObject.SetActive(true);
			selectedRoom.SetUpgradeTier(GetIntValue(nTier) - 1);
		}

		[DebugCommand("Looks for a specified actor and tries selecting. Invoke again to cycle", false)]
		private void ActorSelect(string nOwner, string nInfo)
		{
			// An empty search term returns silently, without the "No matching actor" message.
			if (string.IsNullOrEmpty(nInfo)) return;
			PlayerGameAgent Player = PlayersManager.GetPlayerAgent(GetIntValue(nOwner)) as PlayerGameAgent;
			if (Player == null)
				return;

			List<ActorHuman> actors = new List<ActorHuman>();
			Player.Actors.GetAllActorsWithJob("", ref actors);

			List<ActorHuman> ofJob = new List<ActorHuman>();
			foreach (var actor in actors)
			{
				// Names are lowercased but nInfo is not, so only lowercase input can match a first
				// or last name. A job match through IsJobCompatible also counts.
				if (actor.FirstName.ToLower() == nInfo || actor.LastName.ToLower() == nInfo || ActorMovable.IsJobCompatible(actor.Job, nInfo))
					ofJob.Add(actor);
			}
			ActorSelectionCycle(ofJob);
		}
		[DebugCommand("Looks for a specified actor and tries selecting. Invoke again to cycle", false)]
		private void ActorSelect(string nOwner, string nName, string nSurname, string nJob)
		{
			PlayerGameAgent Player = PlayersManager.GetPlayerAgent(GetIntValue(nOwner)) as PlayerGameAgent;
			if (Player == null)
				return;

			List<ActorHuman> actors = new List<ActorHuman>();
			Player.Actors.GetAllActorsWithJob("", ref actors);

			List<ActorHuman> ofJob = new List<ActorHuman>();
			foreach (var actor in actors)
			{
				// An empty or null filter matches everyone. Names are compared here with case, and
				// an actor must pass all three filters.
				var nameCol = string.IsNullOrEmpty(nName) || actor.FirstName == nName;
				var surnameCol = string.IsNullOrEmpty(nSurname) || actor.LastName == nSurname;
				var jobCol = string.IsNullOrEmpty(nJob) || ActorMovable.IsJobCompatible(actor.Job, nJob);

				if (nameCol && surnameCol && jobCol)
					ofJob.Add(actor);
			}
			ActorSelectionCycle(ofJob);
		}

		/// <summary>
		/// Cycles through the candidates: if the current selection is in the list, the next entry
		/// is chosen, wrapping to the first; otherwise the first entry is chosen. For example, with
		/// three matches and the third selected, the index becomes 3 and wraps to 0.
		/// </summary>
		private void ActorSelectionCycle(List<ActorHuman> actors)
		{
			if (actors.Count == 0)
			{
				_console.AddLine("No matching actor found");
				return;
			}

			int index = 0;
			for (int i = 0; i < actors.Count; i++)
				if (actors[i].gameObject == _console.selected) {
					index = i + 1;
					break;
				}
			
			if (index >= actors.Count) index = 0;

			_console.Select(actors[index].gameObject);

			// After selecting, the camera jumps to the actor. The console is then toggled at once
			// and again after 0.1 seconds.
			RTSCamera.TeleportTo(_console.selected.transform.position, 0, 0, true);
			_console.Toggle();
			_console.ToggleDelayed(.1f);
		}

		[DebugCommand("Changes the selected actors model", true)]
		private void ActorChangeModel(GameObject nSelected, string nLimb, string nRace)
		{
			var actor = nSelected.GetComponent<Actor>();

			if (actor == null)
			{
				_console.AddLine("Selected is not an actor");
				return;
			}

			// Both integers are cast straight to their enums; when no model exists for the pair,
			// FindReplacementModel's null result ends the command with a message.
			var limb = (ActorHuman.Limb) GetIntValue(nLimb);
			var race = (ActorHuman.Race) GetIntValue(nRace);

			var model = ActorModelsContainer.FindReplacementModel(race, limb);
			if (model == null)
			{
				_console.AddLine($"Replacement model not found for {limb} and {race}");
				return;
			}

			actor.ReplaceModel(model);
			_console.AddLine($"Replaced {actor}'s model with {limb} and {race}");
		}

		[DebugCommand("Changes the selected actors model", true)]
		private void ActorRestoreModel(GameObject nSelected)
		{
			var actor = nSelected.GetComponent<Actor>();

			if (actor == null)
			{
				_console.AddLine("Selected is not an actor");
				return;
			}

			// Puts back the model that ActorChangeModel replaced.
			actor.RestoreOriginalModel();
		}

		[DebugCommand("Turns panic on/off", false)]
		private void ActorsMakePanic(string bState)
		{
			// A true argument sets the human player's civilians to Panic; anything else sets them
			// to Neutral.
			if (GetBoolValue(bState))
				(PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerHuman).Civilians.ChangeCivilianStatus(CivilianActorsManager.State.Panic);
			else
				(PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerHuman).Civilians.ChangeCivilianStatus(CivilianActorsManager.State.Neutral);
		}

		[DebugCommand("Logs which spline name the actors is moving by, selects it if in editor", true)]
		private void ActorGetSpline(GameObject pSelected)
		{
			var actor = pSelected.GetComponent<ActorHuman>();

			if (actor == null)
			{
				_console.AddLine("Selected is not an actor");
				return;
			}

			// Prints the spline's name and the actor's MovingOffsetX, or "No spline" when there is
			// none.
			var spline = actor.GetCurretSpline();

			if (!spline)
			{
				_console.AddLine("No spline");
				return;
			}

			_console.AddLine(spline.name);
			_console.AddLine($"Spline offset: { actor.MovingOffsetX }");
		}

		[DebugCommand("During Admission's inspection, selects the inspected patient", false)]
		void ActorSelectAdmissionInspected()
		{
			// Each guard returns silently: no manager, an inactive manager object, no inspection
			// panel, or no patient being inspected.
			if (AdmissionTableManager.Instance == null) return;

			if (!AdmissionTableManager.Instance.gameObject.activeSelf) return;

			if (AdmissionTableManager.Instance.PatientInspect == null) return;

			if (AdmissionTableManager.Instance.PatientInspect.CurrentlyInspected == null) return;

			_console.Select(AdmissionTableManager.Instance.PatientInspect.CurrentlyInspected.gameObject);
		}

		[DebugCommand("Tries selecting an actor by their id", false)]
		void SelectActorByID(string nOwner, string nId)
		{
			// The owner must resolve to a PlayerGameAgent. The id goes to FindActorByIndex, and
			// ActorGetInfo prints an actor's Index as its ActorID.
			int owner = GetIntValue(nOwner);
			int id = GetIntValue(nId);
			PlayerGameAgent Player = PlayersManager.GetPlayerAgent(owner) as PlayerGameAgent;
			if (Player == null)
				return;

			var act = Player.Actors.FindActorByIndex(id);
			if (act)
				_console.Select(act.gameObject);
		}

		[DebugCommand("Selects a random actor of given job to help select without mouse", false)]
		void SelectRandomActor(string nJob)
		{
			var player = (PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerHuman);
			var actors = new List<ActorHuman>();
			// Candidates come from the human player only, filtered by the given job.
			player.Actors.GetAllActorsWithJob(nJob, ref actors);
			if (actors.Count == 0)
			{
				_console.AddLine("Found no actors of this type!");
				return;
			}
			// Workers whose AssignedBuildingType is noAssignBuilding are dropped. Decrementing i
			// re-checks the element that shifts into the freed slot; for example, after removing
			// index 2, the new index 2 is examined next.
			for (int i = 0; i < actors.Count; i++)
			{
				ActorSideDataWorker worker = actors[i].GetSideData<ActorSideDataWorker>();
				if (worker && worker.AssignedBuildingType == "noAssignBuilding")
					actors.RemoveAt(i--);
			}
			var actor = actors[UnityEngine.Random.Range(0, actors.Count)];
			_console.Select(actor.gameObject);
		}

		[DebugCommand("Adds a trait to given actor", true)]
		private void GiveTraitToActor(GameObject selected, string nTrait)
		{
			var actor = selected.GetComponent<ActorHuman>();
			if (!actor)
			{
				_console.AddLine("No actor selected");
				return;
			}

			// The trait must exist in GameData.Traits, and the actor must not already have it.
			if (!GameData.Traits.HasKey(nTrait))
			{
				_console.AddLine("No trait with given name found");
				return;
			}

			if (actor.CheckContainTrait(nTrait))
			{
				_console.AddLine("Actor already has this trait");
				return;
			}

			actor.AddTrait(nTrait);
			// Checking again after AddTrait shows whether the actor actually accepted the trait,
			// since adding can leave the actor unchanged.
			if (actor.CheckContainTrait(nTrait))
				_console.AddLine("Added trait to actor");
			else
				_console.AddLine("Failed to add line to actor. Check requirements");
		}

		[DebugCommand("Gives experience to a selected actor", true)]
		private void AddExperience(GameObject selected, string nXP)
		{
			var actor = selected.GetComponent<ActorHuman>();
			if (!actor)
			{
				_console.AddLine("No actor selected");
				return;
			}
			// Only actors with ActorSideDataExperience can gain experience.
			var sideData = actor.GetSideData<ActorSideDataExperience>();
			if (!sideData)
			{
				_console.AddLine("This actor can't gain experience");
				return;
			}
			sideData.ForceAwardExperience(GetIntValue(nXP));
			// Medic team data also gives the same amount, parsed again from nXP, to the partner's
			// experience data.
			if (sideData is ActorSideDataMedicTeam)
			{
				var medicData = sideData as ActorSideDataMedicTeam;
				medicData.Partner.GetSideData<ActorSideDataExperience>().ForceAwardExperience(GetIntValue(nXP));
			}
		}

		[DebugCommand("Proves you are a noob.  0 = normal, 1 = x2 easier, 2 = x5, 3 = x10", false)]
		void IAmANoob()
		{
			_console.AddLine("You are such a noob that you can't even pass a console param right");
		}
		[DebugCommand("Proves you are a noob.  0 = normal, 1 = x2 easier, 2 = x5, 3 = x10", false)]
		void IAmANoob(string nHowBigOfANoob)
		{
			// The value goes to SetHandicap before any message is chosen, so values outside 0 to 3
			// are still applied but print nothing.
			var noob = GetIntValue(nHowBigOfANoob);
			GameManager.SetHandicap(noob);
			switch (noob)
			{
				case 0:
					_console.AddLine("There might still be some hope for you");
					break;
				case 1:
					_console.AddLine("What a n00b");
					break;
				case 2:
					_console.AddLine("Git gut, just heal people, jeez, not so hard");
					break;
				case 3:
					_console.AddLine("Holy cow, go play some Paint instead");
					break;
				default:
					break;
			}
		}

		[DebugCommand("Toggles artillery call", false)]
		void CallArtillery()
		{
			// Raises the artillery call event with no arguments.
			Events.Gameplay.Map.OnArtilleryCall.Invoke();
		}

		[DebugCommand("Changes in-game weather", false)]
		void ChangeWeather(string sWeather)
		{
			// The weather name string is passed on as typed.
			DayTimeController.ChangeWeather(sWeather);
		}

		[DebugCommand("Sends artillery strike into the middle of the screen", false)]
		private void ArtilleryStrike()
		{
			RaycastHit hit;
			// The ray goes from the main camera through the screen centre, up to 1000 units, and
			// hits the Terrain layer only. When nothing is hit, the command does nothing.
			if (Physics.Raycast(Camera.main.ScreenPointToRay(new Vector3((Screen.width / 2), (Screen.height / 2))), out hit, 1000f, 1 << LayerMask.NameToLayer("Terrain")))
			{
				// A temporary EventPosition is created, its private randomisationRadius is set to
				// 10 by reflection, and it is placed at the hit point. The strike event then
				// receives that position, null, 1 and StrikeType.strike.
				EventPosition eP = new GameObject("EventPosition").AddComponent<EventPosition>();
				var field = typeof(EventPosition).GetField("randomisationRadius", BindingFlags.NonPublic | BindingFlags.Instance);
				field.SetValue(eP, 10);
				eP.transform.position = hit.point;
				Events.Gameplay.Map.OnArtilleryStrike.Invoke(eP.transform.position, null, 1, ArtilleryAttackController.StrikeType.strike);
				GameObject.Destroy(eP, 30);
			}
		}

		[DebugCommand("Sets clouds intensity betwwen 0% and 100%", false)]
		private void SetCloudIntensity(string nPercent)
		{
			// The parsed float is passed on unchanged, with no clamping here.
			DayTimeController.SetCloudsIntensity(GetFloatValue(nPercent));
		}

		[DebugCommand("Sets clouds movement direction and speed", false)]
		private void SetCloudMovement(string nX, string nY)
		{
			// X and Y form the movement vector, which sets both direction and speed.
			DayTimeController.SetCloudsMovement(new Vector2(GetFloatValue(nX), GetFloatValue(nY)));
		}

		[DebugCommand("Forces all train to departure", false)]
		void TrainDeparture()
		{
			// Acts on the TrainController singleton.
			TrainController.Instance.ForceDeparture();
		}

		[DebugCommand("Call empty train", false)]
		void TrainArrival()
		{
			// Also acts on the TrainController singleton.
			TrainController.Instance.CallForTrain();
		}

		[DebugCommand("Trigger telegraph sparks", false)]
		void TelegraphOrder()
		{
			// With a telegraph instance, triggers it with a callback that logs when the order
			// arrives; without one, logs a warning instead.
			if (TelegraphLineOrder.Instance)
			{
				TelegraphLineOrder.Instance.Trigger(() => {
					Debug.Log("Order arrived");
				});
				return;
			}
			Debug.LogWarning("Missing telegraph lines");
		}

		[DebugCommand("Operate all patients waiting in addmission", false)]
		void OperationsAcceptAll()
		{
			var player = PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerHuman;
			var allWounded = player.WoundedActors;

			// Selects the human player's wounded who are identified, not yet decided
			// (ready_for_operation 0) and not cadavers. Each one is marked 1 and gets its own
			// OnFateDecided("admission") event.
			var operatables = allWounded.Container
				.Where(a => (int)a.GetParam("wound_identified") == 1)
				.Where(a => (int)a.GetParam("ready_for_operation") == 0)
				.Where(a => !a.HasState("cadaver"));

			foreach (var actor in operatables)
			{
				actor.SetParamModifier("ready_for_operation", 1);
				Events.Gameplay.Wounded.OnFateDecided.Invoke("admission");
			}
		}

		[DebugCommand("Reject all waiting patients", false)]
		void OperationsDenyAll()
		{
			var player = PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerHuman;
			var allWounded = player.WoundedActors;

			// Same filter as OperationsAcceptAll, but each patient is marked -1 to reject them.
			var operatables = allWounded.Container
				.Where(a => (int) a.GetParam("wound_identified") == 1)
				.Where(a => (int) a.GetParam("ready_for_operation") == 0)
				.Where(a => !a.HasState("cadaver"));

			foreach (var actor in operatables)
			{
				actor.SetParamModifier("ready_for_operation", -1);
				Events.Gameplay.Wounded.OnFateDecided.Invoke("admission");
			}
		}

		[DebugCommand("Lists all fsm events in the chapter", false)]
		private void RandomEventList()
		{
			if (GameFlowManager.Instance == null)
			{
				_console.AddLine("This only works in proper gameplay");
				return;
			}
			// Reads the private _allEvents array of the event container singleton; the printed
			// index is the one RandomEventForceID accepts.
			var field = typeof(GameEventFSMContainer).GetField("_allEvents", BindingFlags.NonPublic | BindingFlags.Instance);
			var template = field.GetValue(ScriptableSingleton<GameEventFSMContainer>.Instance) as GameEventFSMObject[];
			for (int i = 0; i < template.Length; i++)
				_console.AddLine($"{i}: {template[i].Name}");
		}

		[DebugCommand("Forces event to be completed from the already initialized", false)]
		private void RandomEventForceID(string nId)
		{
			if (GameFlowManager.Instance == null)
			{
				_console.AddLine("This only works in proper gameplay");
				return;
			}

			var field = typeof(GameEventFSMContainer).GetField("_allEvents", BindingFlags.NonPublic | BindingFlags.Instance);
			var template = field.GetValue(ScriptableSingleton<GameEventFSMContainer>.Instance) as GameEventFSMObject[];

			// Out-of-range ids are clamped: -3 becomes 0, and 99 with 10 events becomes 9.
			var cond = Mathf.Clamp(GetIntValue(nId), 0, template.Length - 1);
			ForceRandomEvent(template[cond].Name);
		}

		[DebugCommand("Forces event to be completed. It needs not be already initialized and can also be refired", false)]
		private void RandomEventForce(string paramName)
		{
			if (GameFlowManager.Instance == null)
			{
				_console.AddLine("This only works in proper gameplay");
				return;
			}

			ForceRandomEvent(paramName);
		}

		/// <summary>
		/// Searches the live FSM events by exact name. If none is found, it initializes the event
		/// and searches again.
		/// </summary>
		private void ForceRandomEvent(string name)
		{
			var events = FetchFSMEvents();
			var ev = events.FirstOrDefault((ev) => { return ev.Name == name; });
			if (ev == null)
			{
				GameFlowManager.InitializeFSMEvent(name);
				// This search reuses the list reference fetched earlier, so it finds the event
				// only if InitializeFSMEvent adds it to that same list.
				ev = events.FirstOrDefault((ev) => { return ev.Name == name; });
			}
			if (ev == null)
			{
				_console.AddLine("No event with such name found");
				return;
			}
			ev.ForceComplete();
		}

		/// <summary>
		/// Reads GameFlowManager's private _fsmEvents list by reflection; the field name must match
		/// exactly.
		/// </summary>
		private List<GameEventFSM> FetchFSMEvents()
		{
			var field = typeof(GameFlowManager).GetField("_fsmEvents", BindingFlags.NonPublic | BindingFlags.Instance);
			return field.GetValue(GameFlowManager.Instance) as List<GameEventFSM>;
		}

		/// <summary>
		/// Performs the same reflective read of _allEvents that RandomEventList and
		/// RandomEventForceID do inline.
		/// </summary>
		private GameEventFSMObject[] FetchRawFSMEvents()
		{
			var field = typeof(GameEventFSMContainer).GetField("_allEvents", BindingFlags.NonPublic | BindingFlags.Instance);
			return field.GetValue(ScriptableSingleton<GameEventFSMContainer>.Instance) as GameEventFSMObject[];
		}

		[DebugCommand("Sets the time relation between in-game hours and real-life hours. Default is 1 (1 hour in game, 1 in real life).", false)]
		private void TimeSetRatio(string nValue)
		{
			// TimeFlow takes the parsed float directly, with no bounds check.
			var value = GetFloatValue(nValue);
			DayTimeController.TimeFlow = value;
			_console.AddLine($"Every hour in real life is {value} in-game hours now");
		}

		[DebugCommand("Writes current relation between in-game hours and real-life hours on the console", false)]
		private void TimeShowRatio()
		{
			_console.AddLine($"Every hour in real life is {DayTimeController.TimeFlow} in-game hours");
		}

		[DebugCommand("Destroys a selected object", true)]
		private void Destroy(GameObject pSelected)
		{
			// Actors go through ActorKill with "1" so they are killed and removed. Any other
			// object is destroyed directly.
			if (pSelected.GetComponent<Actor>())
				ActorKill(pSelected, "1");
			else GameObject.Destroy(pSelected);
		}

		[DebugCommand("Forces a certain date. Month and year are optional", false)]
		private void ForceDate(string nDay)
		{
			// Keeps the current year and month. ForceDate takes year, month, day in that order,
			// the reverse of the command arguments.
			DayTimeController.ForceDate(DayTimeController.Year, DayTimeController.Month, GetIntValue(nDay));
		}

		[DebugCommand("Forces a certain date. Month and year are optional", false)]
		private void ForceDate(string nDay, string nMonth)
		{
			// Keeps the current year.
			DayTimeController.ForceDate(DayTimeController.Year, GetIntValue(nMonth), GetIntValue(nDay));
		}

		[DebugCommand("Forces a certain date. Month and year are optional", false)]
		private void ForceDate(string nDay, string nMonth, string nYear)
		{
			DayTimeController.ForceDate(GetIntValue(nYear), GetIntValue(nMonth), GetIntValue(nDay));
		}

		[DebugCommand("Forces a certain hour.", false)]
		private void ForceHour(string nHour)
		{
			// Minutes default to 0.
			DayTimeController.ForceHour(GetIntValue(nHour), 0);
		}

		[DebugCommand("Forces a certain hour.", false)]
		private void ForceHour(string nHour, string nMinute)
		{
			DayTimeController.ForceHour(GetIntValue(nHour), GetIntValue(nMinute));
		}

		[DebugCommand("Switches between strategic and free camera modes", false)]
		private void ToggleFreeCam()
		{
			// Flips the camera mode; every later step reads the new StrategicCameraEnabled value.
			if (RTSCamera.StrategicCameraEnabled)
				RTSCamera.EnableFreeCamera();
			else
				RTSCamera.EnableStrategicCamera();

			// The HUD and cursor are shown in strategic mode and hidden in free mode.
			Base.Events.Generic.UI.OnToggle.Invoke(RTSCamera.StrategicCameraEnabled);
			Cursor.visible = RTSCamera.StrategicCameraEnabled;

			int mask = RTSCamera.GameCamera.cullingMask;
			// uiIndex is the bit for the UI layer; in Unity's default setup UI is layer 5, giving
			// 32. The bit is added to the culling mask in strategic mode and cleared in free mode.
			int uiIndex = 1 << LayerMask.NameToLayer("UI");

			if (RTSCamera.StrategicCameraEnabled) mask |= uiIndex;
			else mask &= ~uiIndex;

			RTSCamera.GameCamera.cullingMask = mask;

			// Walks every player index. Agents that are not PlayerGameAgent are skipped, and each
			// actor's visual aids and selection outline are blocked while the free camera is on.
			for (int i = 0; i < Base.PlayersManager.PlayersCount; i++)
			{
				var player = Base.PlayersManager.GetPlayerAgent(i) as PlayerGameAgent;
				if (player != null)
				{
					foreach (var actor in player.Actors.GetAllActors())
					{
						actor.BlockVisualAids = !RTSCamera.StrategicCameraEnabled;
						if (actor.Selection)
							actor.Selection.BlockOutline = !RTSCamera.StrategicCameraEnabled;
					}
				}
			}
		}

		[DebugCommand("Turns on given custom camera state. Empty input resets back to strategic.", false)]
		private void ToggleCustomCameraState()
		{
			// Called without a name; the attribute text describes empty input as a reset to
			// strategic.
			RTSCamera.ToggleCustomState();
		}

		[DebugCommand("Turns on given custom camera state. Empty input resets back to strategic.", false)]
		private void ToggleCustomCameraState(string sName)
		{
			RTSCamera.ToggleCustomState(sName);
		}

		[DebugCommand("Activates/Deactivates the game's HUD", false)]
		void ToggleHUD(string bState)
		{
			// Only raises the HUD toggle event; unlike ToggleFreeCam, it leaves the cursor and
			// camera mask unchanged.
			Base.Events.Generic.UI.OnToggle.Invoke(GetBoolValue(bState));
		}

		[DebugCommand("Loads a scenario loader debug scene to load any level from", false)]
		void LoadScenarioLoader()
		{
			// Loads the debug loader scene by name.
			SceneLoader.LoadSceneSimple("DEBUG_Loader");
		}

		[DebugCommand("Loads a given scenario directly", false)]
		void LoadScenario(string sName)
		{
			// The level name is stored in TempData under LevelToLoad before the scene load.
			// "Tutorial" loads the tutorial scene; any other name loads the main scene.
			TempData.SetString("LevelToLoad", sName);
			SceneLoader.LoadScene(sName == "Tutorial" ? "war_hospital_tutorial" : "Field_Hospital_Main_Scene");
		}

		[DebugCommand("Changes season between summer, winter, autumn/fall and spring", false)]
		void ChangeSeason(string sSeason)
		{
			// Input is lowercased first, so "Winter" and "WINTER" both match. "autumn" and "fall"
			// share a branch, and unknown names do nothing.
			sSeason = sSeason.ToLower();
			switch (sSeason)
			{
				case "summer": DayTimeController.ChangeTimeOfYear(DayTimeController.TimeOfYear.Summer); break;
				case "winter": DayTimeController.ChangeTimeOfYear(DayTimeController.TimeOfYear.Winter); break;
				case "autumn":
				case "fall": DayTimeController.ChangeTimeOfYear(DayTimeController.TimeOfYear.Autumn); break;
				case "spring": DayTimeController.ChangeTimeOfYear(DayTimeController.TimeOfYear.Spring); break;
				default: break;
			}
		}

		[DebugCommand("Serializes the game into the log so it can be fetched on the consoles", false)]
		private void DebugSaveIntoLog()
		{
			// Needs a GameManager instance; outside active gameplay it prints a message and
			// returns.
			if (GameManager.Instance == null)
			{ _console.AddLine("This only works in active gameplay!"); return; }
			try
			{
				// The raw save data is wrapped in Savestate tags and written at error level. Any
				// exception is caught, and its message and stack trace are logged, so the command
				// does not throw.
				var rawData = GameSave.GetSaveRawData();
				Debug.LogError("<Savestate>\n" + rawData + "\n</Savestate>");
			}
			catch (System.Exception exc)
			{
				Debug.LogError("Error while saving: " + exc.Message);
				Debug.LogError(exc.StackTrace);
			}
		}

		[DebugCommand("Sets a resource to a given value", false)]
		private void PlayerSetResource(string sResource, string nValue)
		{
			var value = GetIntValue(nValue);
			// SetAmount replaces the stored amount; PlayerChangeResource below adds a signed delta
			// through ChangeAmount instead.
			PlayersManager.GetPlayerAgent<PlayerHuman>(PlayerID.Human).Resources.SetAmount(sResource, value);
		}

		[DebugCommand("Changes a resource by an amount", false)]
		private void PlayerChangeResource(string sResource, string nValue)
		{
			var value = GetIntValue(nValue);
			PlayersManager.GetPlayerAgent<PlayerHuman>(PlayerID.Human).Resources.ChangeAmount(sResource, value);
		}

		[DebugCommand("Lists all resources along with their current translations", false)]
		private void PlayerListResources()
		{
			var player = PlayersManager.GetPlayerAgent<PlayerHuman>(PlayerID.Human);
			// Prints each key of GameData.Items with the human player's Resources value for that
			// key.
			var keys = GameData.Items.Keys;
			for(int i = 0; i < keys.Length; i++)
				_console.AddLine($"{keys[i]} - {player.Resources[keys[i]]}");
		}

		[DebugCommand("Sets a meta param to a value", false)]
		private void ChangeMetaParam(string sParam, string nValue)
		{
			var value = GetIntValue(nValue);
			var human = PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerAgent;
			// Writes the integer into the human player's Metadata under the given key.
			human.Metadata[sParam] = value;
		}

		[DebugCommand("Writes a meta param value", false)]
		private void GetMetaParam(string sParam)
		{

			var human = PlayersManager.GetPlayerAgent(PlayerID.Human) as PlayerAgent;
			// Reads the same Metadata store that ChangeMetaParam writes.
			_console.AddLine(human.Metadata[sParam].ToString());
		}

		[DebugCommand("Forces a draft points quest to spawn", false)]
		private void SpawnDraftQuest(string nDifficulty)
		{
			// The integer is cast straight to the Difficulty enum.
			DraftPointQuestsManager.Instance.ForceSpawnQuest((DraftPointQuestsManager.Difficulty) GetIntValue(nDifficulty));
		}

		[DebugCommand("Get info about selected quest or lists all active quests", false)]
		private void QuestInfo()
		{
			// Reads GameFlowManager's private _quests list by reflection. Only GameEventQuest
			// entries are listed, and a null name prints as an empty line.
			var field = typeof(GameFlowManager).GetField("_quests", BindingFlags.NonPublic | BindingFlags.Instance);
			var events = field.GetValue(GameFlowManager.Instance) as IReadOnlyList<GameEvent>;

			if (events.Count == 0)
				_console.AddLine("No active quests found");
			else
			{
				var triggerField = typeof(GameEvent).GetField("triggers", BindingFlags.NonPublic | BindingFlags.Instance);
				_console.AddLine("Active quests:");
				foreach (var ev in events)
				{
					if (ev is GameEventQuest)
					{
						var q = ev as GameEventQuest;
						var triggers = triggerField.GetValue(q) as List<GameEventTrigger>;
						
						_console.AddLine(q.QuestName ?? "");
					}
				}
			}
		}
		[DebugCommand("Get info about selected quest or lists all active quests", false)]
		private void QuestInfo(string sQuest)
		{
			var field = typeof(GameFlowManager).GetField("_quests", BindingFlags.NonPublic | BindingFlags.Instance);
			// Matches names exactly and with case. Each matching quest lists every trigger's type
			// and progress against its maximum. There is no output when no quest exists or none
			// matches.
			var events = field.GetValue(GameFlowManager.Instance) as IReadOnlyList<GameEvent>;

			if (events.Count == 0)
				return;
			else
			{
				var triggerField = typeof(GameEvent).GetField("triggers", BindingFlags.NonPublic | BindingFlags.Instance);
				foreach (var ev in events)
				{
					if (ev is GameEventQuest)
					{
						var q = ev as GameEventQuest;
						if (q.QuestName != sQuest) continue;
						var triggers = triggerField.GetValue(q) as List<GameEventTrigger>;

						_console.AddLine($"{q.QuestName} - progress:");
						for(int i = 0; i < triggers.Count; i++)
							_console.AddLine($" - {triggers[i].EnumType} {triggers[i].Progress} / {triggers[i].ProgressMax}");
					}
				}
			}
		}
		[DebugCommand("Forces quest finish", false)]
		private void QuestForce(string sQuest)
		{
			var field = typeof(GameFlowManager).GetField("_quests", BindingFlags.NonPublic | BindingFlags.Instance);
			// Finds the first quest with the exact name and calls the public ForceProgress on
			// every trigger through reflection, passing the trigger's ProgressMax. It returns
			// after that quest.
			var events = field.GetValue(GameFlowManager.Instance) as IReadOnlyList<GameEvent>;

			if (events.Count == 0)
				return;
			else
			{
				var triggerField = typeof(GameEvent).GetField("triggers", BindingFlags.NonPublic | BindingFlags.Instance);
				
				foreach (var ev in events)
				{
					if (ev is GameEventQuest)
					{
						var q = ev as GameEventQuest;
						if (q.QuestName != sQuest) continue;

						_console.AddLine("Forcing quest finish...");
						var triggers = triggerField.GetValue(q) as List<GameEventTrigger>;
						var method = typeof(GameEventTrigger).GetMethod("ForceProgress", BindingFlags.Public | BindingFlags.Instance);
						for (int i = 0; i < triggers.Count; i++)
							method.Invoke(triggers[i], new object[] { triggers[i].ProgressMax });
						return;
					}
				}

				// Reached only when the list is non-empty and no quest name matched; an empty list
				// returns earlier without this message.
				_console.AddLine($"Quest not found!");
			}
		}

		[DebugCommand("Shows current draft point quests cooldowns", false)]
		void DraftQuestsCds()
		{
			_console.AddLine("Draft point quests cooldowns");
			// QuestCooldowns indices 0, 1 and 2 are printed as the easy, medium and hard
			// cooldowns.
			_console.AddLine($"Easy difficulty cooldown: {DraftPointQuestsManager.Instance.QuestCooldowns[0]}");
			_console.AddLine($"Medium difficulty cooldown: {DraftPointQuestsManager.Instance.QuestCooldowns[1]}");
			_console.AddLine($"Hard difficulty cooldown: {DraftPointQuestsManager.Instance.QuestCooldowns[2]}");
		}
	}
}
