using System;
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital {

	public class AdmissionTableManager : MonoSingleton<AdmissionTableManager> {

		public const string DENIED_FOCUS = "denied";
		public const string PENDING_FOCUS = "pending";
		public const string PATIENT_INSPECT_FOCUS = "patientInspect";

		[SerializeField] string patientCardPool = default;
		[SerializeField] AdmissionPatientCardBox deniedBox = default;
		[SerializeField] AdmissionPatientCardBox pendingBox = default;
		[SerializeField] LineupBoard lineup = default;
		[SerializeField] DoctorRow[] doctorLines = default;
		[SerializeField] AdmissionWardsSelection[] wards = default;
		[SerializeField] AdmissionResourceDisplay resourceDisplay = default;
		[SerializeField] PatientInspect inspect = default;

		/// <summary>
		/// Index into wards for the ward being shown; starts at 0 and is changed only by ChangeWard
		/// when a ward name matches.
		/// </summary>
		int _currentWard;
		/// <summary>
		/// Written only by OnFocusChange; before the first focus event it is null, so the pending,
		/// denied and inspect checks are all false.
		/// </summary>
		string _lastFocus;

		public ActorBuilding AdmissionTent { get; private set; }
		public AdmissionPatientCardBox DeniedBox => deniedBox;
		public AdmissionPatientCardBox PendingBox => pendingBox;
		/// <summary>
		/// The box that is not selected, so pending gives denied and denied gives pending; null
		/// when Selected is not a card box, so callers check Selected first.
		/// </summary>
		AdmissionPatientCardBox OtherBox => Selected is AdmissionPatientCardBox selectedBox ? (selectedBox == PendingBox ? DeniedBox : PendingBox) : null;
		public LineupBoard LineupBoard => lineup;
		public ISelectable Highlighted { get; private set; }
		public ISelectable Selected { get; private set; }
		public PatientInspect PatientInspect => inspect;

		/// <summary>
		/// The wards array is read by position: 0 is physical, 1 is the second ward and 2 is
		/// chemical, matching the order RefreshCounters writes to.
		/// </summary>
		public int CountPhysical => wards[0].Count;
		public int CountTrauma => wards[1].Count;
		public int CountChemical => wards[2].Count;

		/// <summary>
		/// True when at least two of the three wards hold patients, e.g. counts 3, 0, 1 give 2 and
		/// allow switching.
		/// </summary>
		public bool InspectionWardSwitchingAvailable {
			get {
				int count = 0;
				if (AdmissionTableManager.Instance.CountPhysical > 0) count++;
				if (AdmissionTableManager.Instance.CountTrauma > 0) count++;
				if (AdmissionTableManager.Instance.CountChemical > 0) count++;

				return count > 1;
			}
		}

		public int AvailableWards {
			get {
				int count = 0;
				foreach (var ward in wards) {
					if (ward.IsWardAvailable) {
						count++;
					}
				}
				return count;
			}
		}

		public string CurrentWard => wards[_currentWard].WardName;
		public BuildingRoom CurrentWardRoom => wards[_currentWard].WardRoom;

		public AdmissionResourceDisplay ResourceDisplay => resourceDisplay;

		public bool CurrentFocusIsPending => _lastFocus == PENDING_FOCUS;
		public bool CurrentFocusIsDenied => _lastFocus == DENIED_FOCUS;
		public bool CurrentlyAssigning => CurrentFocusIsDenied || CurrentFocusIsPending;

		public bool CurrentlyInspecting => _lastFocus == PATIENT_INSPECT_FOCUS;

		/// <summary>
		/// The tent is looked up only on the first call and then kept. Cards are built before the
		/// counters because RefreshCounters checks lineup membership. The events are subscribed
		/// before the pending box is selected, so a focus change raised by that selection reaches
		/// OnFocusChange.
		/// </summary>
		public void Activate() {
			if (AdmissionTent == null) {
				PlayerHuman human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
				AdmissionTent = human.Actors.FindBuilding("admission_tent", "", 0);
			}

			resourceDisplay.OnWardChange(CurrentWard);
			lineup.Initialize();
			PopulatePatientCards();

			RefreshCounters();
			RefreshWardButtons();

			RefreshBoxLabelColors(false);

			PlayerCursorController.ForcedBlockSelection = PlayerAgentBase.GamepadInUse;

			Base.Events.Generic.OnControllerStateChange += OnControllerStateChange;
			Base.Events.Generic.OnLanguageChanged += OnLanguageChanged;
			Events.ActorsHolder.OnEnter += OnActorEnter;
			Events.UI.Other.OnAdmissionInteriorFocusChange += OnFocusChange;
			Events.Building.Upgrade.OnFinish += OnWardUpgradeFinish;
			Events.Actors.States.OnUnitFire += OnUnitFired;

			Events.UI.Other.OnInteriorOpen.Invoke("admission", true);

			SelectPendingBox();
		}

		/// <summary>
		/// Card text and counter labels are localized, so both are rebuilt when the language
		/// changes.
		/// </summary>
		void OnLanguageChanged() {
			RefreshCards();
			RefreshCounters();
		}

		/// <summary>
		/// Closes the inspect view and cancels any lineup pick before Dispose returns cards and
		/// unsubscribes, then announces that the admission interior has closed.
		/// </summary>
		public void Deactivate() {
			inspect.HideDetails();
			lineup.OnCancel();

			pendingBox.Selection.Deselect();
			deniedBox.Selection.Deselect();

			Dispose();
			Events.UI.Other.OnInteriorOpen.Invoke("admission", false);
		}

		/// <summary>
		/// The first branch handles a physical, chemical or psychological specialist entering a
		/// building whose type is compatible with the surgical ward. It rebuilds every card and
		/// re-applies the current ward, because doctor rows may have changed.
		/// </summary>
		void OnActorEnter(ActorHolder holder, ActorHuman human) {

			ActorBuilding currentBuilding = holder.Building;
			if (currentBuilding == null) {
				return;
			}

			// && binds tighter than ||, so each doctor job is paired only with its own building
			// check.
			if (human.JobNoTier == GameData.Units.doctor_spec_physical_t1.id_no_tier
				&& ActorBuilding.IsTypeCompatible(currentBuilding.TypeNoTier, GameData.Buildings.hospital_surgical_ward_t1.id_no_tier, "")
				|| (human.JobNoTier == GameData.Units.doctor_spec_chemical_t1.id_no_tier
				&& ActorBuilding.IsTypeCompatible(currentBuilding.TypeNoTier, GameData.Buildings.hospital_surgical_ward_t1.id_no_tier, ""))
				|| human.JobNoTier == GameData.Units.doctor_spec_psychological_t1.id_no_tier
				&& ActorBuilding.IsTypeCompatible(currentBuilding.TypeNoTier, GameData.Buildings.hospital_surgical_ward_t1.id_no_tier, "")) {
				DisposeCards();
				PopulatePatientCards();
				ChangeWard(CurrentWard);
				RefreshCounters();
				return;
			}

			//add new patients who just got wounded
			if (!ActorBuilding.IsTypeCompatible(currentBuilding.Type, "admission_tent", "")) {
				return;
			}

			// A patient already on the table must not get a second card.
			if (pendingBox.HasPatient(human) || deniedBox.HasPatient(human) || lineup.HasPatient(human)) {
				return;
			}

			if (ActorBuilding.IsTypeCompatible(currentBuilding.Type, "admission_tent", "")) {
				SpawnPatientCard(human);
			}

			RefreshCounters();
		}

		/// <summary>
		/// If no ward has this name, _currentWard stays as it was, but the resource display still
		/// gets the name. Cards and doctors are torn down and rebuilt in this order so rows exist
		/// before cards are placed into them.
		/// </summary>
		public void ChangeWard(string ward) {
			for (int i = 0; i < wards.Length; i++) {
				if (wards[i].WardName == ward) {
					_currentWard = i;
					break;
				}
			}

			resourceDisplay.OnWardChange(ward);
			lineup.DeselectDoctorRows();

			DisposeCards();
			lineup.DisposeDoctors();
			lineup.AssignDoctors();

			PopulatePatientCards();

			// When the lineup is focused, OnFocusChange runs again with the same focus, so no exit
			// event fires, and it also refreshes the counters.
			if (lineup.Focused) {
				OnFocusChange(_lastFocus);
			} else {
				RefreshCounters();
			}
		}

		/// <summary>
		/// Steps in direction, wrapping at both ends and skipping unavailable wards, until it finds
		/// one or returns to the current ward. With three wards, current 0 and direction -1: -1 is
		/// out of range, the next step gives -2, which wraps to 2, and ward 2 is checked.
		/// </summary>
		public void CycleWards(int direction) {

			if (CurrentlyInspecting && !InspectionWardSwitchingAvailable) {
				return;
			}

			int wardIndex = _currentWard + direction;
			while (!(wardIndex == _currentWard) && !(wardIndex >= 0 && wardIndex < wards.Length && wards[wardIndex].IsWardAvailable)) {
				wardIndex += direction;

				if (wardIndex >= wards.Length) {
					wardIndex = 0;
				}
				if (wardIndex < 0) {
					wardIndex = wards.Length - 1;
				}
			}

			if (wardIndex == _currentWard) {
				return;
			}
			// The ward's own OnSelect is called here, not ChangeWard.
			wards[wardIndex].OnSelect();
		}

		void RefreshWardButtons() {
			foreach (var ward in wards) {
				ward.RefreshState();
			}
		}

		/// <summary>
		/// An upgrade can make a ward available, so the buttons are refreshed before the current
		/// ward is rebuilt.
		/// </summary>
		public void OnWardUpgradeFinish(IWorkerTaskTarget workerTaskTarget, string type) {
			RefreshWardButtons();
			ChangeWard(CurrentWard);
		}

		/// <summary>
		/// A card is attempted for every wounded actor of player 0; SpawnPatientCard does the
		/// filtering.
		/// </summary>
		void PopulatePatientCards() {
			PlayerHuman human = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			foreach (ActorHuman patient in human.WoundedActors.Container) {
				SpawnPatientCard(patient);
			}

			foreach (DoctorRow doctorRow in doctorLines) {
				doctorRow.SortCardsByLineupPriority();
			}

			// On gamepad, focus goes to the first card of the selected box so there is always a
			// hovered card.
			if (PlayerAgentBase.GamepadInUse && lineup.Focused && Selected is PatientCardBox selectedBox) {
				selectedBox.SelectCardById(0);
			}
		}

		/// <summary>
		/// "DoctorToOperate" stores the doctor index plus one, so after subtracting 1 a value of -1
		/// means no doctor is chosen. A patient with no doctor gets a card only if its injury type
		/// is accepted for this ward and it is being carried to a surgical-ward-compatible building
		/// or is inside the admission tent.
		/// </summary>
		public void SpawnPatientCard(ActorHuman patient) {
			ActorStateInjury injuryState = patient.GetFirstHealableState();
			float doctorParam = patient.GetParam("DoctorToOperate") - 1f;
			if (injuryState == null || (doctorParam == -1 && !ShouldAcceptType(GameData.Injuries[injuryState.StateID].type))) {
				return;
			}

			if (doctorParam == -1) {
				AIBehaviourCarry behaviour = patient.GetCurrentBehaviour<AIBehaviourCarry>(false);
				if (behaviour == null
					|| behaviour.CarryDestination == null
					|| !ActorBuilding.IsTypeCompatible(behaviour.CarryDestination.Type,
						"hospital_surgical_ward", "")) {
					ActorBuilding building = patient.ActorContaining as ActorBuilding;
					if (building == null || !ActorBuilding.IsTypeCompatible(building.Type, "admission_tent", "")) {
						return;
					}
				}
			}

			AdmissionPatientCard comp = ObjectPool.GetFromPool(patientCardPool).GetComponent<AdmissionPatientCardDrag>()
				.PatientCard;

			comp.AssignPatient(patient);
			// Negative readiness goes to the denied box, zero to pending, and positive to the row
			// whose doctor index equals doctorParam; e.g. DoctorToOperate 3 means the doctor with
			// Index 2.
			if (patient.GetParam("ready_for_operation") < 0) {
				comp.TryAssignBox(DeniedBox, true, false);
			} else if (patient.GetParam("ready_for_operation") == 0) {
				comp.TryAssignBox(PendingBox, true, false);
			} else {
				for (int index = 0; index < doctorLines.Length; index++) {
					if (doctorLines[index].Doctor != null
					&& doctorLines[index].Doctor.Index == (int)doctorParam) {
						if (comp.TryAssignBox(doctorLines[index], true, false)) {
							break;
						}
					}
				}
			}

			// If no box took the card, it goes back to the pool so no stray card stays visible.
			if (comp.CurrentBox == null) {
				ObjectPool.ReturnToPool(comp.CardDrag);
				return;
			}

			comp.CardDrag.transform.position = comp.CardDrag.DefaultPosition;
		}

		/// <summary>
		/// Derives stable pseudo-random offsets from the actor's seed, so a card keeps the same
		/// jitter each time it is rebuilt. With seed 250: X uses 250 % 101 = 48, giving 0.48; Y
		/// uses (250 + 37) % 101 = 85, giving 0.85; rotation uses (250 + 18) % 101 = 66, giving
		/// 0.66. With posMargin 10, X becomes Lerp(-10, 10, 0.48) / 100 = -0.004. Mathf.Lerp clamps
		/// t, so a negative seed gives a fraction below 0, which is treated as 0.
		/// </summary>
		public void SetRandomPosition(Transform transform, ActorHuman actor, int randomSeedOffset,
			float posMargin, float randMargin, float startRandMargin = 0f) {
			int seed = actor.RandomSeed + randomSeedOffset;
			float randomX = seed % 101 / 100f;
			float randomY = (seed + seed % 71) % 101 / 100f;
			float randomRotation = (seed + seed % 29) % 101 / 100f;

			float offsetX = Mathf.Lerp(-posMargin, posMargin, randomX) / 100f;
			float offsetY = Mathf.Lerp(-posMargin, posMargin, randomY) / 100f;

			transform.localPosition += Vector3.right * offsetX;
			transform.localPosition += Vector3.up * offsetY;

			float x = Mathf.Lerp(-randMargin, randMargin, randomRotation);
			transform.localRotation = Quaternion.Euler(0f, 0f, startRandMargin + x);
		}

		/// <summary>
		/// Disease injuries look for the surgical room, since only chemical and psychological
		/// change room, but they count doctors as chemical. A type is accepted on the physical ward
		/// when it has no room of its own or that room has no doctors, and on its own ward only
		/// when that ward has doctors. Example: a chemical injury with a built chemical ward and 2
		/// doctors is rejected while viewing "physical" and accepted while viewing "chemical".
		/// </summary>
		public bool ShouldAcceptType(string type) {

			PlayerActorsContainer actors = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors;
			string room = "hospital_surgical_ward";
			switch (type) {
				case "chemical":
					room = "hospital_chemical_ward";
					break;
				case "psychological":
					room = "hospital_psychological_ward";
					break;
			}

			BuildingRoom wardAvailable = actors.FindBuildingRoom(room, false, null);

			type = type == "disease" ? "chemical" : type;

			int doctorsInWard = lineup.CountDoctorsInWard(type);

			bool noWardAndAwaiting = (wardAvailable == null || doctorsInWard == 0) && CurrentWard == "physical";
			bool thisWardAndFreeDoctor = (CurrentWard == type && doctorsInWard > 0);

			return noWardAndAwaiting || thisWardAndFreeDoctor;
		}

		/// <summary>
		/// The argument is true for every box except the one currently in focus, and always true
		/// for doctor rows.
		/// </summary>
		void DisposeCards() {
			deniedBox.DisposeCards(_lastFocus != DENIED_FOCUS);
			pendingBox.DisposeCards(_lastFocus != PENDING_FOCUS);

			foreach (DoctorRow dock in doctorLines) {
				dock.DisposeCards(true);
			}
		}

		/// <summary>
		/// Counts the patients still waiting for a decision in the focused box, per ward. A patient
		/// is skipped if it is in the lineup, has a nonzero "assigned_box" (unless denied is
		/// focused), has no healable injury, or is outside the tent.
		/// </summary>
		public void RefreshCounters() {
			PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			IEnumerable<ActorHuman> actors = player.WoundedActors.Container;

			int counterPhysical = 0;
			int counterPsychological = 0;
			int counterChemical = 0;

			BuildingRoom chemicalWardAvailable = player.Actors.FindBuildingRoom(GameData.Buildings.hospital_chemical_ward_t1.id_no_tier, false, null);
			BuildingRoom psychologicalWardAvailable = player.Actors.FindBuildingRoom(GameData.Buildings.hospital_psychological_ward_t1.id_no_tier, false, null);

			foreach (ActorHuman actor in actors) {

				bool cardInLineup = lineup.HasPatient(actor);

				if (cardInLineup) {
					continue;
				}
				if (!(CurrentFocusIsDenied || actor.GetParam("assigned_box") == 0f)) {
					continue;
				}

				ActorStateInjury injuryState = actor.GetFirstHealableState();
				if (injuryState == null) {
					continue;
				}

				if (actor.ActorContaining != AdmissionTent) {
					continue;
				}

				// The param is rounded so that float values compare exactly against -1 and 0
				// below.
				int readyForOperation = Mathf.RoundToInt(actor.GetParam("ready_for_operation"));

				AdmissionPatientCardBox boxInQuestion = CurrentFocusIsDenied ? deniedBox : pendingBox;

				bool isAlreadyInBox = false;

				if (CurrentWard == GameData.Injuries[injuryState.StateID].type) {

					isAlreadyInBox = boxInQuestion.HasPatient(actor);
				}

				/// don't take patients who don't match what we need
				if (!(isAlreadyInBox
					|| ((!CurrentFocusIsDenied || readyForOperation < 0)
					&& (!CurrentFocusIsPending || readyForOperation == 0)
					&& (CurrentFocusIsPending || CurrentFocusIsDenied || readyForOperation != -1)))) {
					continue;
				}

				// Chemical, disease and psychological patients count toward the physical ward
				// while their own ward is missing or has no doctors, mirroring ShouldAcceptType.
				switch (GameData.Injuries[injuryState.StateID].type) {
					case "chemical":
					case "disease":
						if (chemicalWardAvailable == null || lineup.CountDoctorsInWard("chemical") == 0) {
							counterPhysical++;
						} else {
							counterChemical++;
						}
						break;
					case "psychological":
						if (psychologicalWardAvailable == null || lineup.CountDoctorsInWard("psychological") == 0) {
							counterPhysical++;
						} else {
							counterPsychological++;
						}
						break;
					default:
						counterPhysical++;
						break;
				}
			}

			string label = CurrentFocusIsDenied ? "HUD_Admission_ToDeny" : "HUD_Admission_ToDecide";
			// Index 1 receives the psychological count.
			wards[0].RefreshCounter(counterPhysical, label);
			wards[1].RefreshCounter(counterPsychological, label);
			wards[2].RefreshCounter(counterChemical, label);
		}

		/// <summary>
		/// Sums the healing cost of lineup patients whose injury type (with disease read as
		/// chemical) equals ward. Patients already running an Operate behaviour are left out.
		/// </summary>
		public int GetReservedMedicine(string ward) {
			IEnumerable<ActorHuman> actors = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).WoundedActors.Container;
			int reservedMedicine = 0;

			foreach (ActorHuman patient in actors) {
				if (!lineup.HasPatient(patient)) {
					continue;
				}

				ActorStateInjury injuryState = patient.GetFirstHealableState();
				if (injuryState == null) {
					continue;
				}

				string type = GameData.Injuries[injuryState.StateID].type;
				if (type == "disease") {
					type = "chemical";
				}

				if (ward != type) {
					continue;
				}
				if (!patient.HasBehaviourOfType(BehaviourType.Operate)) {
					reservedMedicine += AIBehaviourOperate.CalculateCostToHeal(patient, GetAssignedDoctor(patient));
				}
			}

			return reservedMedicine;
		}

		/// <summary>
		/// A card can be dragged only while it sits in a box, is not being operated on, and the
		/// pending or denied focus is active.
		/// </summary>
		public bool CardCanBeDragged(AdmissionPatientCard card) {
			if (card.IsBeingOperated) {
				return false;
			}

			if (card.CurrentBox == null) {
				return false;
			}

			return CurrentlyAssigning;
		}

		/// <summary>
		/// A lineup card under focus takes priority and has its special operation toggled.
		/// Otherwise the focused card in the selected box is selected and has it switched on, not
		/// toggled.
		/// </summary>
		public void OnRMBClick() {

			if (lineup.GetFocusedCard() as AdmissionPatientCard is AdmissionPatientCard lineupCard) {
				lineupCard.ToggleSpecialOperation();
				return;
			}

			if (Selected as AdmissionPatientCardBox is AdmissionPatientCardBox box
				&& box.Cards.Count > 0
				&& box.GetFocusedCard() as AdmissionPatientCard is AdmissionPatientCard boxCard) {
				boxCard.CardDrag.Selection.Select();
				boxCard.SetSpecialOperationON();
			}
		}

		/// <summary>
		/// With no patient given, it uses the focused card of the selected box, falling back to the
		/// lineup's focused card. Only the physical ward (amputation) and the chemical ward (oxygen
		/// inhalation) can return true, and only when the injury type equals the current ward's
		/// name.
		/// </summary>
		public bool SpecialOperationAvailable(ActorHuman patient = null) {
			ActorStateInjury injuryState = null;
			string injuryType = "";
			if (patient == null) {
				PatientCard card = Selected as PatientCardBox is PatientCardBox box
					&& box.Cards.Count > 0 ? box.GetFocusedCard() : null;

				if (!card) {
					card = lineup.GetFocusedCard();
				}

				if (card) {
					injuryState = card.Patient.GetFirstHealableState();
				}
			}
			else {
				injuryState = patient.GetFirstHealableState();
			}

			if (injuryState != null) {
				injuryType = GameData.Injuries[injuryState.StateID].type;
			}

			if (injuryType == AdmissionTableManager.Instance.CurrentWard) {
				BuildingRoom room = AdmissionTableManager.Instance.CurrentWardRoom;
				switch (AdmissionTableManager.Instance.CurrentWard) {
					case "physical":
						return room.HasParam("unlock_amputation");
					case "chemical":
						return room.HasParam("unlock_oxygen_inhalation");
				}
			}

			return false;
		}

		/// <summary>
		/// Cards are searched in FetchAllCards order, so a pending card beats a denied card, which
		/// beats a lineup card, when more than one is focused or hovered.
		/// </summary>
		public void OnScrollPress() {
			AdmissionPatientCard focusedCard = null;
			List<PatientCard> cards = ObjectPool.GetFromGenericPool<List<PatientCard>>();
			FetchAllCards(ref cards);
			foreach (PatientCard card in cards) {
				if (card.IsFocused || card.CardDrag.Selection.IsHovered) {
					focusedCard = card as AdmissionPatientCard;
					break;
				}
			}

			ObjectPool.ReturnToGenericPool(cards);

			if (focusedCard) {
				StartInspect(focusedCard);
			}
		}

		/// <summary>
		/// Transforms are overridden on every card before the inspect focus event is raised, and
		/// the patient is queued only after OnFocusChange has recorded that focus.
		/// </summary>
		void StartInspect(AdmissionPatientCard card) {

			List<PatientCard> cards = ObjectPool.GetFromGenericPool<List<PatientCard>>();
			FetchAllCards(ref cards);

			foreach (PatientCard c in cards) {
				c.CardDrag.OverrideTransform();
			}

			ObjectPool.ReturnToGenericPool(cards);

			Events.UI.Other.OnAdmissionInteriorFocusChange.Invoke(PATIENT_INSPECT_FOCUS);

			inspect.QueuePatient(card.Patient);
		}

		public void OnInspectScroll(float dir) {
			inspect.SetScrollDir(dir);
		}

		/// <summary>
		/// Returns the doctor of the first row holding the patient, or null if the patient is in no
		/// row.
		/// </summary>
		public ActorHuman GetAssignedDoctor(ActorHuman patient) {

			foreach (DoctorRow line in doctorLines) {

				if (line.HasPatient(patient)) {
					return line.Doctor;
				}
			}

			return null;
		}

		/// <summary>
		/// Patients waiting for the fired doctor who are not yet operating have both params zeroed,
		/// which puts their cards back in the pending box. The ward is rebuilt only if at least one
		/// order was cleared.
		/// </summary>
		void OnUnitFired(ActorHuman unit) {
			if (!unit.IsJob("doctor")) {
				return;
			}

			IEnumerable<ActorHuman> actors = (PlayersManager.GetPlayerAgent(0) as PlayerHuman).WoundedActors.Container;
			bool ordersCleared = false;
			foreach (ActorHuman patient in actors) {
				if ((int)patient.GetParam("DoctorToOperate") - 1 == unit.Index
					&& !patient.HasBehaviourOfType(BehaviourType.Operate)) {
					ordersCleared = true;
					patient.SetParamModifier("DoctorToOperate", 0f);
					patient.SetParamModifier("ready_for_operation", 0f);
				}
			}

			if (ordersCleared) {
				ChangeWard(CurrentWard);
			}
		}

		/// <summary>
		/// Switching to mouse clears every card and row selection. Switching to gamepad asks the
		/// selected box to select card -1, the same call used elsewhere after a card leaves a box.
		/// </summary>
		public void OnControllerStateChange() {
			PlayerCursorController.ForcedBlockSelection = PlayerAgentBase.GamepadInUse;
			if (!PlayerAgentBase.GamepadInUse) {

				List<PatientCard> cards = ObjectPool.GetFromGenericPool<List<PatientCard>>();
				FetchAllCards(ref cards);
				foreach (PatientCard card in cards) {
					card.CardDrag.Selection.Deselect();
				}
				foreach (DoctorRow row in doctorLines) {
					row.Selection.Deselect();
				}

				ObjectPool.ReturnToGenericPool(cards);
				return;
			}

			if (Selected as AdmissionPatientCardBox is AdmissionPatientCardBox box) {
				box.SelectCardById(-1);
			}
		}

		void RefreshCards() {

			List<PatientCard> cards = ObjectPool.GetFromGenericPool<List<PatientCard>>();
			FetchAllCards(ref cards);

			// The foreach casts each item, so every card in the boxes and rows must be an
			// AdmissionPatientCard.
			foreach (AdmissionPatientCard card in cards) {
				card.RefreshCardData();
			}

			ObjectPool.ReturnToGenericPool(cards);

			if (PatientInspect) {
				PatientInspect.RefreshData();
			}
		}

		/// <summary>
		/// Without a selected box, this only selects the pending box, and without a selected doctor
		/// it only enters the doctor rows. With a doctor selected, a hovered other box receives
		/// either the box's focused card or the lineup's picked patient; if no box is hovered, the
		/// focused card goes to the doctor, or the lineup handles the action when no card is
		/// focused.
		/// </summary>
		public void OnAction() {
			if (Selected as AdmissionPatientCardBox is AdmissionPatientCardBox box) {

				if (lineup.IsAnyDoctorSelected()) {
					PatientCard focusedCard = box.GetFocusedCard();
					if (OtherBox.Selection.IsHovered) {
						if (focusedCard) {
							if (focusedCard.TryAssignBox(OtherBox)) {
								focusedCard.CardDrag.OverrideTransform();
								focusedCard.ResetOutline();
								focusedCard.CardDrag.Selection.Dehover();

								OtherBox.Selection.Dehover();

								// Refocuses the box only while it still has cards.
								if (box.Cards.Count > 0) {
									box.SelectCardById(-1);
								}

								lineup.DeselectDoctorRows();
							}
						} else {
							AdmissionPatientCard patientCard = lineup.GetPickedPatient();
							if (patientCard && patientCard.TryAssignBox(OtherBox)) {
								lineup.ResetPickedPatient();

								AdmissionPatientCard pickedPatient = lineup.GetPickedPatient();
								if (pickedPatient) {

									pickedPatient.CardDrag.Selection.Dehover();
								}
							}
						}
					} else if (focusedCard != null) {
						lineup.OnAssignToDoctor();
						if (box.GetFocusedCard() == null) {
							box.SelectCardById(-1);
						}
					} else {
						lineup.OnAction();
					}
				} else {
					lineup.SelectDoctorRows(false);
				}
			} else {
				SelectPendingBox();
			}
		}

		/// <summary>
		/// Swaps the focus between the pending and denied boxes unless a doctor-side action used
		/// the press. It also does nothing while inspecting. When a special operation is available,
		/// the focused card is assigned to the doctor with the special operation on. Otherwise, if
		/// no rest marker is picked, the lineup handles the action, and the press counts as used
		/// when a lineup patient is selected or picked.
		/// </summary>
		public void OnOtherAction1() {
			bool isOtherBoxAssignTarget = true;
			if (Selected as AdmissionPatientCardBox is AdmissionPatientCardBox box) {

				if (OtherBox.Selection.IsHovered) {
					isOtherBoxAssignTarget = true;
				} else if (lineup.IsAnyDoctorSelected()) {
					if (box.GetFocusedCard() as AdmissionPatientCard is AdmissionPatientCard card && SpecialOperationAvailable()) {
						lineup.OnAssignToDoctor();
						card.SetSpecialOperationON();
						if (box.Cards.Count > 0) {
							box.SelectCardById(-1);
						}
						isOtherBoxAssignTarget = false;
					} else if (!lineup.IsRestMarkerPicked()) {
						if (lineup.IsAnyPatientSelected() || lineup.GetPickedPatient() != null) {
							isOtherBoxAssignTarget = false;
						}
						lineup.OnOtherAction();
					} else {
						isOtherBoxAssignTarget = false;
					}
				}
			}
			if (!CurrentlyInspecting && isOtherBoxAssignTarget) {
				if (CurrentFocusIsDenied) {
					SelectPendingBox();
				} else {
					SelectDeniedBox();
				}
			}
		}

		/// <summary>
		/// With a doctor selected, moves the box's focused card, or failing that the lineup's
		/// picked patient, into the other box and clears its doctor. hasPick is true when the card
		/// came from the box; after a move, focus returns to the box at the card's index in its new
		/// box, clamped to the cards left there. When nothing is focused or picked, the lineup's
		/// focused or hovered patient is inspected instead.
		/// </summary>
		public void OnOtherAction2() {
			if (Selected as AdmissionPatientCardBox is AdmissionPatientCardBox box) {
				if (lineup.IsAnyDoctorSelected()) {

					bool hasPick = true;

					AdmissionPatientCard focusedCard = box.GetFocusedCard() as AdmissionPatientCard;
					if (focusedCard == null) {
						focusedCard = lineup.GetPickedPatient() as AdmissionPatientCard;
						hasPick = false;
					}

					if (focusedCard) {

						if (focusedCard.TryAssignBox(OtherBox)) {
							int index = focusedCard.CurrentBox.Cards.IndexOf(focusedCard);

							focusedCard.ResetOutline();

							focusedCard.CardDrag.Selection.Dehover();
							focusedCard.CardDrag.OverrideTransform();
							focusedCard.CardDrag.Selection.Deselect();

							focusedCard.Patient.SetParamModifier("DoctorToOperate", 0f);

							// For a card taken from the lineup, focus stays on the doctor row at
							// the clamped index; if that row is now empty, control falls through
							// to the box branch.
							if (!hasPick) {
								lineup.ResetPickedPatient();

								DoctorRow doctorRow = lineup.SelectedDoctor;
								if (doctorRow && doctorRow.Cards.Count > 0) {
									doctorRow.DisposeDragDropGhost();
									int focusCardIndex = Mathf.Clamp(index, 0, doctorRow.Cards.Count - 1);
									doctorRow.SelectCardById(focusCardIndex);
								} else {
									hasPick = true;
								}
							}

							if (hasPick) {
								lineup.DeselectDoctorRows();
								if (box.Cards.Count > 0) {
									int focusCardIndex = Mathf.Clamp(index, 0, box.Cards.Count - 1);
									box.SelectCardById(focusCardIndex);
								}
							}
						}


						lineup.RefreshHovers();
					}

					else {
						AdmissionPatientCard patientCard = lineup.GetFocusedOrHoveredPatient() as AdmissionPatientCard;
						if (patientCard) {
							StartInspect(patientCard);
						}
					}
				} else {
					// Without a doctor selected, inspects the box's focused card, or its first
					// card if none is focused.
					PatientCard patientCard = box.GetFocusedCard();
					if (patientCard == null && box.Cards.Count > 0) {
						patientCard = box.Cards[0];
					}
					if (patientCard != null) {
						StartInspect(patientCard as AdmissionPatientCard);
					}
				}
			}
		}

		/// <summary>
		/// Cancel unwinds one level at a time, in this order: leave inspect back to the selected
		/// box's focus, drop a lineup pick, deselect doctor rows, and finally toggle the
		/// "AdmissionInterior" camera state.
		/// </summary>
		public void OnCancel() {
			if (Selected as AdmissionPatientCardBox is AdmissionPatientCardBox box) {
				if (_lastFocus == PATIENT_INSPECT_FOCUS) {
					Events.UI.Other.OnAdmissionInteriorFocusChange.Invoke(GetFocusName(box.Type));

					inspect.HideDetails();

					lineup.MakeCardPositionsDirty();

					// On gamepad, the last cycled card is hovered again so focus survives the
					// inspect UI refresh.
					if (PlayerAgentBase.GamepadInUse) {
						PatientCard card = null;
						if (lineup.IsAnyDoctorSelected()) {

							//focus on last selected card because inspect.Deactivate should refresh UI
							card = lineup.LastCycledCard();
						} else {

							//focus on last selected card because inspect.Deactivate should refresh UI
							card = box.GetLastCycledCard();
						}

						if (card) {
							card.CardDrag.Selection.Hover();
						}
					}
					return;
				}
				if (lineup.IsAnythingPicked()) {
					lineup.OnCancel();
					return;
				}
				if (lineup.IsAnyDoctorSelected()) {
					lineup.DeselectDoctorRows();
				} else {
					RTSCamera.ToggleCustomState("AdmissionInterior");
				}
			}
		}

		/// <summary>
		/// The selectable may refuse selection; if it did, it is deselected and false is returned,
		/// so SelectPendingBox and SelectDeniedBox leave the other box selected.
		/// </summary>
		bool Select(ISelectable selectable) {
			selectable.Selection.Select();

			if (!selectable.Selection.IsSelected) {
				Deselect(selectable);
				return false;
			}
			return true;
		}

		void Deselect(ISelectable selectable) {
			selectable.Selection.Deselect();
		}

		public void SetSelected(ISelectable selectable) {
			Selected = selectable;
		}

		/// <summary>
		/// Returns false for a zero delta or when no box is selected, and true otherwise, even if
		/// nothing moved. While inspecting, horizontal input cycles patients. From a hovered other
		/// box, up or down enters the doctor rows. Moving past the first or last doctor hovers the
		/// other box, and left returns to the box's current card when nothing in the lineup is
		/// selected or picked. With no doctor selected, mostly horizontal input to the right enters
		/// the doctor rows, and mostly vertical input cycles the box.
		/// </summary>
		public bool TryCycleCards(Vector2 delta) {

			if (Mathf.Approximately(delta.x, 0) && Mathf.Approximately(delta.y, 0)) {
				return false;
			}

			if (Selected as AdmissionPatientCardBox is AdmissionPatientCardBox box) {

				if (CurrentlyInspecting) {
					CycleInspectedPatient(delta.x);
				} else if (OtherBox.Selection.IsHovered) {
					if (delta.y > 0) {
						lineup.SelectDoctorRows(true);
					} else {
						lineup.SelectDoctorRows(false);
					}

					OtherBox.Selection.Dehover();
				} else if (lineup.IsAnyDoctorSelected()) {

					if (delta.y < 0 && lineup.IsLastDoctorSelected()
						|| delta.y > 0 && lineup.IsFirstDoctorSelected()) {

						lineup.ResetDoctorHover();
						OtherBox.Selection.Hover();
					} else if (delta.x < 0
						&& !lineup.IsAnyPatientSelected()
						&& !lineup.IsAnythingPicked()
						&& !lineup.RestMarkerIsSelected) {

						lineup.DeselectDoctorRows();
						if (box.Cards.Count > 0 && box.CurrentCard != null) {
							box.CurrentCard.CardDrag.Selection.Hover();
						}
					} else {
						lineup.CycleDoctorRows(delta);
					}
				} else {

					if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) {
						if (delta.x > 0) {
							PatientCard card = box.GetFocusedCard();
							if (card) {
								card.CardDrag.Selection.Dehover();
							}
							lineup.SelectDoctorRows(false);
						}
					} else {
						box.CycleCards(delta.y);
						lineup.MakeCardPositionsDirty();
					}
				}

				return true;
			}

			return false;
		}

		public void CycleCards(int direction) {
			CycleInspectedPatient(direction);
		}

		/// <summary>
		/// Looks up the inspected patient from index 1 on; if it is not found, index 0 is used, and
		/// the next or previous card is queued with wraparound. With 4 cards and the patient at 3,
		/// a positive direction gives 4, which wraps to 0.
		/// </summary>
		public void CycleInspectedPatient(float direction) {
			List<PatientCard> cards = ObjectPool.GetFromGenericPool<List<PatientCard>>();
			FetchAllCards(ref cards);

			if (cards.Count > 0) {
				int foundCardIndex = 0;
				for (int i = 1; i < cards.Count; i++) {
					if (cards[i].Patient == inspect.CurrentlyInspected) {
						foundCardIndex = i;
						break;
					}
				}

				int newIndex = direction > 0 ? foundCardIndex + 1 : foundCardIndex - 1;
				if (newIndex < 0) {
					newIndex = cards.Count - 1;
				} else if (newIndex >= cards.Count) {
					newIndex = 0;
				}

				PatientCard nextCard = cards[newIndex];

				inspect.QueuePatient(nextCard.Patient);
			}

			ObjectPool.ReturnToGenericPool(cards);
		}

		/// <summary>
		/// A focused lineup card scrolls lineup positions; otherwise the pending card positions
		/// scroll. The result reports whether a card box was selected.
		/// </summary>
		public bool TryScrollCards(float delta) {
			if (Selected as AdmissionPatientCardBox is AdmissionPatientCardBox box) {

				if (lineup.GetFocusedCard() != null) {
					lineup.ScrollLineupCardPositions(delta);
				} else {
					lineup.ScrollPendingCardPositions(delta);
				}
				return true;
			}
			return false;
		}

		public bool TryRefreshLineup() {
			if (Selected as AdmissionPatientCardBox is AdmissionPatientCardBox box) {
				lineup.MakeCardPositionsDirty();
				return true;
			}

			return false;
		}

		public void SelectPendingBox() {
			if (Select(pendingBox)) {
				Deselect(deniedBox);
			}
		}

		public void SelectDeniedBox() {
			if (Select(deniedBox)) {
				Deselect(pendingBox);
			}
		}

		public void RefreshBoxLabelColors(bool toActive) {
			pendingBox.RefreshLabelColor(toActive);
			deniedBox.RefreshLabelColor(toActive);
		}

		/// <summary>
		/// Appends without clearing, so callers pass a fresh list from the generic pool and return
		/// it afterwards. The order is pending, denied, then each row of lineup.DoctorRows.
		/// </summary>
		void FetchAllCards(ref List<PatientCard> cards) {
			cards.AddRange(PendingBox.Cards);
			cards.AddRange(DeniedBox.Cards);
			foreach (DoctorRow doctorRow in lineup.DoctorRows) {
				cards.AddRange(doctorRow.Cards);
			}
		}

		/// <summary>
		/// The exit event fires only when the focus actually changes. Leaving inspect clears hovers
		/// on every card. Inspect focus gets no enter event and no lineup refocus. Pending and
		/// denied hand their card list to the lineup as an assignment focus, and any other focus
		/// passes null.
		/// </summary>
		void OnFocusChange(string focus) {

			if (_lastFocus != focus) {
				Events.UI.Other.OnInteriorFocusExit.Invoke("admission", _lastFocus);
			}

			if (_lastFocus == PATIENT_INSPECT_FOCUS) {
				List<PatientCard> cards = ObjectPool.GetFromGenericPool<List<PatientCard>>();
				FetchAllCards(ref cards);
				foreach (PatientCard c in cards) {
					c.CardDrag.Selection.Dehover();
				}

				ObjectPool.ReturnToGenericPool(cards);
			}

			_lastFocus = focus;

			if (focus == PATIENT_INSPECT_FOCUS) {
				return;
			}

			bool assignmentFocus = false;
			List<PatientCard> selectListing = null;
			if (focus == PENDING_FOCUS) {
				assignmentFocus = true;
				selectListing = pendingBox.Cards;
			} else if (focus == DENIED_FOCUS) {
				assignmentFocus = true;
				selectListing = deniedBox.Cards;
			}

			Events.UI.Other.OnInteriorFocusEnter.Invoke("admission", _lastFocus);

			lineup.SetFocus(assignmentFocus, selectListing);
			RefreshCounters();
		}

		/// <summary>
		/// Reached from both Deactivate and OnDestroy. It unsubscribes the handlers added in
		/// Activate, disposes the boxes and rows, clears Selected and unblocks cursor selection.
		/// </summary>
		void Dispose() {

			Base.Events.Generic.OnControllerStateChange -= OnControllerStateChange;
			Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;
			Events.ActorsHolder.OnEnter -= OnActorEnter;
			Events.UI.Other.OnAdmissionInteriorFocusChange -= OnFocusChange;
			Events.Building.Upgrade.OnFinish -= OnWardUpgradeFinish;
			Events.Actors.States.OnUnitFire -= OnUnitFired;

			deniedBox.Dispose();
			pendingBox.Dispose();

			foreach (DoctorRow doctorRow in doctorLines) {
				doctorRow.Dispose();
			}

			Selected = null;

			PlayerCursorController.ForcedBlockSelection = false;
		}

		public override void OnDestroy() {
			base.OnDestroy();
			Dispose();
		}

		/// <summary>
		/// Operate, Special and Denied each use a separate bit, with None as 0.
		/// </summary>
		public enum DecisionType {
			None = 0,
			Operate = 1,
			Special = 2,
			Denied = 4
		}

		/// <summary>
		/// Any box type other than Denied maps to the pending focus.
		/// </summary>
		public static string GetFocusName(AdmissionPatientCardBox.CardBoxType type) {
			return type == AdmissionPatientCardBox.CardBoxType.Denied ? DENIED_FOCUS : PENDING_FOCUS;
		}
	}
}
