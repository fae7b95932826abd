/*
 * A building actor that takes its type, stats data and icons from the Buildings table row of its
 * main room, or of its first child room. It also manages those rooms: selection, camera focus,
 * desaturation, visual and damage states, and per-room parameter modifiers. Awake gathers the
 * rooms and colliders and registers trigger colliders for selection, and Start initialises the
 * rooms and then the holder. Zooming in selects room 0 and switches the FMOD in-building
 * parameter, the renderer and the visibility of actors inside; deselecting reverses all of these.
 * Update recreates the configured behaviour while the building is owned and idle.
 */
using UnityEngine;
using System.Collections.Generic;
using Base;
using static Base.GameData;
using static Base.Events.Generic;
using FMODUnity;
using System.Linq;
using System;
using Base.General;
using Base.Input;
using FMOD;
using Random = UnityEngine.Random;

namespace FieldHospital {

    public class ActorBuilding : Actor {

		public override Sprite IconSprite {
			get {
                string type = Type;
                // When the tiered type is empty, the row is found by matching TypeNoTier against
                // the "id_no_tier" column. If that also gives nothing, no icon is returned.
                if(string.IsNullOrEmpty(type)) type = Buildings.GetMatch("id_no_tier", TypeNoTier);
                if (string.IsNullOrEmpty(type)) return null;
                return IconContainer.FindIcon(Buildings[type].icon);
			}
		}

		/// <summary>
		/// OwnBehaviour gives the building itself a behaviour. BehaviourForEntering gives that
		/// behaviour to each human who enters the holder.
		/// </summary>
		[Serializable]
		public struct BuildingBehaviour {
			public enum Type {
				None,
				OwnBehaviour,
				BehaviourForEntering,
			}
			public Type type;
			public BehaviourType behaviourParam;
			public bool refreshOnOwnerChange;
		}

		[SerializeField][Header("Prefab config")]
		BuildingBehaviour behaviour = new BuildingBehaviour();

		[SerializeField]
		StudioEventEmitter damageEmitter=null;

		protected override float DefaultIconOffset => 10;

		public int BuildTime => Buildings[Type].build_time_int;

		public string[] IdlingActorsJobs => Buildings[Type].unit_id_cell;

		[SerializeField]
		int buildingSceneID;

		[SerializeField]
		BuildingRoom mainRoom;

		/// <summary>
		/// This list includes inactive child rooms and any rooms added through AddRoom. Indices
		/// into it are the room IDs used by SelectRoom and SetRoomVisualState.
		/// </summary>
		List<BuildingRoom> _allRooms;
		List<Collider> colliders = new List<Collider>();
		/// <summary>
		/// A value of -1 means no room is selected.
		/// </summary>
		int _roomSelected;

		BuildingRenderer buildingRenderer;

		public static ActorBuilding CurrentBuilding { get; private set; }
		/// <summary>
		/// Uses the main room's tiered ID, otherwise the first room's, otherwise an empty string.
		/// </summary>
		public string Type => mainRoom ? mainRoom.BuildingIDTier : (_allRooms.Count > 0 ? _allRooms[0].BuildingIDTier : "");
		public string TypeNoTier => mainRoom ? mainRoom.BuildingID : (_allRooms.Count > 0 ? _allRooms[0].BuildingID : "");

		/// <summary>
		/// A room counts as built once its UpgradeTier reaches 0 or more.
		/// </summary>
		public bool IsBuilt => mainRoom ? mainRoom.UpgradeTier >= 0 : (_allRooms.Count > 0 && _allRooms[0].UpgradeTier >= 0);

		public override bool IsSelectable => colliders.Count > 0 && Selection != null;

		protected override bool InitializeIndexOnAwake => true;

		public override string IconPoolPersonal {
			get {
                string pool = Buildings[Type].override_icon_pool;
				return string.IsNullOrEmpty(pool) ? "HUD_IconBuilding" : pool;
			}
		}

		public override bool AllowSubselection => false;

		protected override string[] ParamNamesCell => Buildings[Type].param_cell;
		protected override string[] ParamValuesCell => Buildings[Type].value_cell;


		protected override DataRow ActorDataRow => Buildings[Type];

		/// <summary>
		/// Shared by all buildings, so the FMOD parameter is looked up once per run. If the lookup
		/// fails, the flag stays false and zooming skips the global parameter.
		/// </summary>
		static bool soundParamFound = false;
		static FMOD.Studio.PARAMETER_DESCRIPTION soundParamInBuilding;
		private BuildingDamageState _damageState;

		public override Actor.AnimatorParams[] animatorParams => null;

		protected override void Awake() {
			base.Awake();
			if (!soundParamFound) {

				var result = RuntimeManager.StudioSystem.getParameterDescriptionByName("IsInBuilding ", out soundParamInBuilding);
				if (result == FMOD.RESULT.OK) soundParamFound = true;
			}
			_roomSelected = -1;
			// Passing true also collects inactive child rooms.
			_allRooms = GetComponentsInChildren<BuildingRoom>(true).ToList();
			buildingRenderer = GetComponent<BuildingRenderer>();
			// Must run after _allRooms is filled, because it reads colliders from each room.
			InitializeColliders();
		}
		void Start() {
			// Rooms are initialised before the holder.
			foreach (var room in _allRooms) room.Initialize();
			Holder.Initialize();
		}
		void OnDisable() {

		}


		public override void ToggleCollider(bool state) {
			base.ToggleCollider(state);
			foreach (var col in colliders) col.enabled = state;
		}

		protected override int GetIndex(bool forced = false) {
			// The index is the negated scene ID, so ID 12 gives -12. The forced flag is ignored.
			return -buildingSceneID;
		}

		public override string ToString() {
            string type = Type;
            if(string.IsNullOrEmpty(type))type = Buildings.GetMatch("id_no_tier", TypeNoTier);
			return Lang[Buildings[type].building_name_lockit];
		}

		public override void InitializeAutoOwner() {
			base.InitializeAutoOwner();
		}

		protected override void AssignOwnerInner(int id) {
			base.AssignOwnerInner(id);

			//We don't want to change default behaviour if it is supposed to be changed from save, leads to conflicts
			if (GameSave.LoadPending) return;
			CreateDefaultBehaviour();
		}

		/// <summary>
		/// Acts only for OwnBehaviour. A behaviour is created when refreshOnOwnerChange is set,
		/// when there is no current behaviour, or when the current one has a different type.
		/// </summary>
		void CreateDefaultBehaviour() {
			var player = PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent;
			if (behaviour.type == BuildingBehaviour.Type.OwnBehaviour) {
				if (behaviour.refreshOnOwnerChange || CurrentBehaviour == null || CurrentBehaviour.Type != behaviour.behaviourParam)
					player.Orders.CreateBehaviour(behaviour.behaviourParam, this);
			}
		}

		/// <summary>
		/// Returns true while the building is damaged, even when the behaviour type is None.
		/// CreateDefaultBehaviour still only creates OwnBehaviour behaviours.
		/// </summary>
		private bool ShouldCreateBehaviour() {
			if (GameSave.LoadPending) return false;
			if (_damageState != BuildingDamageState.Undamaged) return true;
			return behaviour.type != BuildingBehaviour.Type.None;
		}

		protected override void Update() {
			base.Update();
			if (!ShouldCreateBehaviour()) return;
			// A negative Owner means the building has no owner.
			if (Owner < 0) return;
			if (IsIdle) CreateDefaultBehaviour();
		}

		protected override void InitialiseStats() {
			base.InitialiseStats();
			// Stat 0 gets a maximum and rest value of 1000 × STAT_RESOLUTION.
			stats[0].maxValue = stats[0].restValue = 1000 * STAT_RESOLUTION;
		}

		protected override void KillActorInner(bool dispose = false) {
			base.KillActorInner(dispose);
			// Deactivated only when disposing an instance that is not pooled.
			if (dispose && Poolable == null) gameObject.SetActive(false);
		}

		public override void OnHolderEntered(Actor actor) {
			base.OnHolderEntered(actor);

			// Only humans receive the entering behaviour.
			if (actor is ActorHuman == false) return;
			if (behaviour.type == BuildingBehaviour.Type.BehaviourForEntering) {
				var player = PlayersManager.GetPlayerAgent(Owner) as PlayerGameAgent;
				player.Orders.CreateBehaviour(behaviour.behaviourParam, actor);
			}
		}


		protected override int GetMaxCarryWeight() {
			// No carry weight limit for buildings.
			return int.MaxValue;
		}

		public override void ResetStats() {
			base.ResetStats();
		}

		public override void OnSelect() {
			base.OnSelect();
		}

		/// <summary>
		/// Collects the building's own collider plus the state and visualiser colliders of each
		/// room. When a Selection exists, non-trigger colliders are dropped and each remaining
		/// trigger is mapped to this building as a selectable. Without a Selection, every collider
		/// is kept but IsSelectable stays false.
		/// </summary>
		void InitializeColliders() {
			if (Collider) colliders.Add(Collider);
			foreach (var room in _allRooms) {
				room.InitializeVisualisers();
				room.GetCollidersOfStates(ref colliders);
				room.GetCollidersOfVisualisers(ref colliders);
			}
			if (Selection && colliders.Count > 0) {
				// Iterates backwards so that RemoveAt does not skip the element that shifts into
				// the freed index.
				for(int i = colliders.Count - 1; i >= 0; i--) {
					if (!colliders[i].isTrigger) colliders.RemoveAt(i);
				}
				foreach (var col in colliders) 
					ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.AddPair(col, this);
				
			}
		}


		public void ToggleZoom() {
			// Checks the global CurrentBuilding, not whether this building is the current one. If
			// any building is zoomed in, this call zooms out this one.
			if (CurrentBuilding == null) ZoomIn();
			else ZoomOut();
		}

		public void ZoomIn() {
			// Selects the first room, which moves the camera focus and desaturation, before this
			// building is marked current.
			SelectRoom(0);
			CurrentBuilding = this;
			// Hides the outline and blocks it from being shown again while inside.
			Selection.BlockOutline = true;
			Selection.ToggleOutline(false);
			if (soundParamFound)
				RuntimeManager.StudioSystem.setParameterByID(soundParamInBuilding.id, 1f);
			if (damageEmitter) damageEmitter.SetParameter("InBuilding", 1f);
			if (buildingRenderer) buildingRenderer.SetState(true);
			Holder.ToggleActorsInsideVisibility(true);
		}
		public void ZoomOut() {
			// OnDeselect undoes the zoom-in changes, and then the outline is unblocked and shown.
			OnDeselect();
			Selection.BlockOutline = false;
			Selection.ToggleOutline(true);
		}
		public override void OnDeselect() {
			base.OnDeselect();
			SelectRoom(-1);
			CurrentBuilding = null;
			if (soundParamFound)
				RuntimeManager.StudioSystem.setParameterByID(soundParamInBuilding.id, 0f);
			if (damageEmitter) damageEmitter.SetParameter("InBuilding", 0f);
			if (buildingRenderer) buildingRenderer.SetState(false);
			Selection.BlockOutline = false;
			Holder.ToggleActorsInsideVisibility(false);
		}
		public bool IsType(string type) {
			return IsTypeCompatible(Type, type, TypeNoTier);
		}
		public static bool IsTypeCompatible(string type, string baseType, string typeNoTier = "") {
			// An empty baseType matches anything. Otherwise the types must match exactly or have
			// the same untiered ID, which is read from the table when not given. For example, with
			// a row whose id_no_tier equals baseType, a tiered type still matches the base ID.
			if (string.IsNullOrEmpty(baseType)) return true;
			if (type == baseType) return true;
			if (string.IsNullOrEmpty(typeNoTier)) typeNoTier = Buildings[type].id_no_tier;
			return typeNoTier == baseType;
		}

		public int RoomsCount => _allRooms.Count;

		public BuildingRoom GetRoom(int index = 0, bool alsoInactive = false) {
			int count = RoomsCount;
			if (index < 0 || index >= count) return null;
			// Both branches return the same room.
			return alsoInactive ? _allRooms[index] : _allRooms[index];
		}
		public int FindRoomID(BuildingRoom room) {
			return _allRooms.IndexOf(room);
		}
		public BuildingRoom FindRoomOfActor(ActorHuman actor) {
			for (int i = 0, l = _allRooms.Count; i < l; i++) {
				if (_allRooms[i].IsActorInside(actor)) return _allRooms[i];
			}
			return null;
		}
		/// <summary>
		/// Compares each room's untiered BuildingID and returns the first compatible room. Both
		/// branches scan the same list.
		/// </summary>
		public BuildingRoom FindRoom(string type, bool alsoInactive = false) {
			if (alsoInactive) {

				for (int i = 0, l = _allRooms.Count; i < l; i++) {
					if (IsTypeCompatible(_allRooms[i].BuildingID, type)) return _allRooms[i];
				}
			} else {
				for (int i = 0, l = _allRooms.Count; i < l; i++) {
					if (IsTypeCompatible(_allRooms[i].BuildingID, type)) return _allRooms[i];
				}
			}
			return null;
		}

		public void AddRoom(BuildingRoom room) {
			_allRooms.Add(room);
		}


		public void SelectRoom(string roomID) {
			// Searches with alsoInactive set to true.
			SelectRoom(FindRoom(roomID, true));
		}
		public void SelectRoom(BuildingRoom room) {
			// A null room clears the selection. A room that is not in the list is ignored.
			if (room == null) { SelectRoom(-1); return; }
			int id = _allRooms.IndexOf(room);
			if (id >= 0) SelectRoom(id);
		}
		public void SelectRoom(int roomID) {
			// Selecting the already selected ID does nothing. Otherwise the previous room is
			// deselected, the new one selected, and the camera and desaturation are refreshed.
			if (_roomSelected == roomID) return;
			if (_roomSelected >= 0) _allRooms[_roomSelected].Deselect();
			_roomSelected = roomID;
			if (roomID > -1) _allRooms[roomID].Select();
			FocusCameraOnCurrentRoom();
			DesaturateCurrentOnRoom();
		}

		public void DesaturateCurrentOnRoom() {
			// With no room selected, desaturation is turned off. Otherwise the threshold check
			// uses room 0's radius, while the root and radius that are sent come from the selected
			// room.
			if (_roomSelected == -1) { Base.Events.Generic.Visual.OnDesaturateViewOff.Invoke(); return; }
			if (GetDesaturationRadius() > 0.1f) Base.Events.Generic.Visual.OnDesaturateViewOn.Invoke(GetDesaturationRoot(_roomSelected), GetDesaturationRadius(_roomSelected));
		}

		public void FocusCameraOnCurrentRoom() {
			// Clears camera focus on every room before focusing the selected one.
			for (int i = 0; i < _allRooms.Count; i++) {
				_allRooms[i].ToggleCameraFocus(false);
			}
			if (_roomSelected == -1) return;
			_allRooms[_roomSelected].ToggleCameraFocus(true, true);
		}

		public BuildingRoom GetRoomWithFreeSlot(string job, SlotType slotType) {
			foreach (var room in _allRooms) {
				// Returns the first room with at least one free slot of the given type for the
				// job, or null.
				if (room.GetCountOfSlotTypeForJob(job, slotType, true, false) > 0) return room;
			}
			return null;
		}

		public int GetCountOfActorsInside(string job) {
			int count = 0;
			foreach (var room in _allRooms) {
				count += room.CountActorsOfJobInside(job);
			}
			return count;
		}

		public int GetCountOfAllSlotsInBuilding(string job = null, bool onlyFree = false, SlotType type = SlotType.None) {
			int count = 0;
			foreach (var room in _allRooms) {
				count += room.GetCountOfSlotTypeForJob(job, type, onlyFree, true);
			}
			return count;
		}

		/// <param name="roomID">Room ID, leave default for first room</param>
		public float GetDesaturationRadius(int roomID = 0) {
			// GetRoom returns null for an out-of-range index, so roomID must be valid here. The
			// same holds for GetDesaturationRoot.
			return GetRoom(roomID, true).CameraFocusDefault.DesaturationRadius;
		}

		/// <param name="roomID">Room ID, leave default for first room</param>
		public Vector3 GetDesaturationRoot(int roomID = 0) {
			return GetRoom(roomID, true).CameraFocusDefault.DesaturationRoot;
		}

		public bool TrySetRoomVisualState(BuildingRoom room, BuildingEffectState state) {
			// Only the Construction state is applied, and only while no construction has a worker.
			// Any other case returns false and changes nothing.
			if (state == BuildingEffectState.Construction && !room.AnyConstructionHaveWorker) {
				SetRoomVisualState(room, state);
				return true;
			}
			return false;
		}

		public void SetRoomVisualState(BuildingRoom room, BuildingEffectState state) {
			if (room == null) {
				// A null room is turned into -1, which applies the state to every room.
				SetRoomVisualState(-1, state);
				return;
			}
			int id = _allRooms.IndexOf(room);
			if (id > -1) SetRoomVisualState(id, state);
		}

		public void SetRoomVisualState(int roomID, BuildingEffectState state) {
			if (roomID == -1) {
				for (int i = 0; i < _allRooms.Count; i++) SetRoomVisualState(i, state);
				return;
			}
			_allRooms[roomID].SetEffectState(state);
		}

		public void SetDamageState(BuildingDamageState state) {

			// Every room gets the damage state first. The emitter then plays while the building is
			// damaged and stops when it is undamaged, and the current behaviour is cleared.
			for (int i = 0; i < _allRooms.Count; i++) _allRooms[i].SetDamageState(state);
			_damageState = state;

			if (damageEmitter) {
				if (state == BuildingDamageState.Undamaged) {
					if (damageEmitter.IsPlaying())
						damageEmitter.Stop();
				} else {
					if (!damageEmitter.IsPlaying())
						damageEmitter.Play();
				}
			}
			ClearBehaviour();
		}
		public BuildingDamageState GetDamageState() {
			return _damageState;
		}


		//ROOMS

		public float GetParamModOfRoom(string param, string roomID = null) {
			// Defaults to the building's untiered type. If the room is missing, it logs an error
			// and returns 0.
			if (string.IsNullOrEmpty(roomID)) roomID = TypeNoTier;
			var room = FindRoom(roomID);
			if (room != null) return room.GetParamMod(param);
			UnityEngine.Debug.LogError("Room " + roomID + " , not found");
			return 0;
		}


		public float GetParamWithRoomAdditive(string param, string roomID = null) {
			if (string.IsNullOrEmpty(roomID)) roomID = TypeNoTier;
			var room = FindRoom(roomID);
			// Adds the room modifier: a param of 10 with a modifier of 2 gives 12.
			return GetParam(param) + room.GetParamMod(param);
		}

		public float GetParamWithRoomMultiplicative(string param, string roomID = null) {
			if (string.IsNullOrEmpty(roomID)) roomID = TypeNoTier;
			var room = FindRoom(roomID);
			// Treats the modifier as a reduction fraction: a param of 10 with a modifier of 0.25
			// gives 10 × 0.75 = 7.5.
			float v = 1 - room.GetParamMod(param);
			return GetParam(param) * v;
		}



		//BUILDING LEVELS

		public static int GetIntTierFromBuildingID(string id) {
			// Maps the suffix to a zero-based tier: "_t3" gives 2, "_t2" gives 1, "_t1" gives 0,
			// and no suffix gives -1.
			if (id.EndsWith("_t3")) return 2;
			if (id.EndsWith("_t2")) return 1;
			if (id.EndsWith("_t1")) return 0;
			return -1;
		}

		/// <summary>
		/// id is a flat index across all rooms' current upgrades, reduced by each room's count
		/// until it falls inside a room. With rooms holding 2 and 3 upgrades, id 3 skips the first
		/// room (3 − 2 = 1) and returns upgrade 1 of the second. If nothing is found, it returns
		/// false with both outputs null.
		/// </summary>
		public bool GetRoomUpgradeByID(int id, out BuildingRoom room, out string upgrade) {
			int count;
			for (int i = 0; i < _allRooms.Count; i++) {
				room = _allRooms[i];
				count = room.GetCurrentUpgradesCount;
				if (count == 0) continue;
				if (id >= count) id -= count;
				else {
					upgrade = room.GetCurrentUpgradeById(id);
					if (!string.IsNullOrEmpty(upgrade)) return true;
				}
			}
			room = null;
			upgrade = null;
			return false;
		}

	}
}
