/*
 * Drives one doctor's row on the admission table. The row holds a queue of at most six patient
 * cards, a draggable rest marker placed between them, energy markers, and a status area that shows
 * rest time, tiredness or a blocking notice. AssignDoctor binds an ActorHuman and loads its
 * persisted rest position into temporary params. Adding or removing a card, or moving the rest
 * marker, reruns the same refresh chain: it repositions the energy markers, simulates the queue to
 * flag patients likely to die before their turn, and rebuilds the ordered list of draggables. The
 * rest position lives on the doctor as 'restMarkerSet'/'operationsTillRest' params, each with a
 * '_temp' twin, and DisposeCards copies the temporary pair into the persisted one.
 */
using System;
using System.Collections.Generic;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace FieldHospital
{
	public class DoctorRow : AdmissionPatientCardBox, IActorTraitView
	{
		/// <summary>
		/// Gap between adjacent cards in local x; GetCardPositionByID applies the same 0.004 value.
		/// </summary>
		private const float ROW_PADDING = 0.004f;

		[SerializeField]
		private GameObject plaque;

		[SerializeField]
		private PhotoFrame portrait;

		[SerializeField]
		private MeshRenderer[] traits;

		[SerializeField]
		private TMP_Text doctorName;

		[SerializeField]
		private GameObject timeParent;

		[SerializeField]
		private MeshRenderer restBackground;

		[SerializeField]
		private Color restingColor = Color.black;

		[SerializeField]
		private Color collapsedFrameColor = Color.red;

		[SerializeField]
		private TMP_Text restHeader;

		[SerializeField]
		private TMP_Text restTime;

		[SerializeField]
		private Color collapsedTextColor = Color.red;

		[SerializeField]
		private Renderer tirednessWatermark;

		[SerializeField]
		private TMP_Text tirednessValue;

		[SerializeField]
		private TMP_Text additionalInfo;

		[SerializeField]
		private DoctorRestMarker doctorRestMarker;

		[SerializeField]
		private DoctorEnergyMarker[] energyStateMarkers;

		[SerializeField]
		private Transform doctorRestMarkerGhost;

		[SerializeField]
		private Transform dragDropGhost;

		[SerializeField]
		private Transform cardEndReference;

		private static readonly string NO_MEDICINE_ERROR = "HUD_AdmissionInterior_ResourceLow";

		private static readonly string TOO_MANY_PATIENTS_ERROR = "HUD_TooManyPatients";

		private static readonly string DEAD_PATIENT_INFO = "UI_DoctorCantWorkBecauseBody";

		private static readonly string RESTING_TEXT = "HUD_Admission_Resting";

		private static readonly string COLLAPSED_TEXT = "worker_energy_0";

		/// <summary>
		/// Stays 0 until the first successful TryAddCard measures a card; _maxVisibleCards is
		/// cached at that same moment.
		/// </summary>
		private float _cardWidth;

		private int _maxVisibleCards;

		private int _scrollOffset;

		/// <summary>
		/// Last energy level drawn, which lets RefreshTimer and RefreshEnergyWatermark skip a
		/// redraw when it is unchanged. The -11 set in AssignDoctor lies outside the -1..4 range,
		/// so the next checked refresh always redraws.
		/// </summary>
		private int _lastEnergyLevel;

		/// <summary>
		/// Drag handles of the cards plus the rest marker, in on-screen order; rebuilt by
		/// RefreshLineupContents and read through ContentsCount and GetContentAt.
		/// </summary>
		private List<WSUIDraggable> _lineupContents = new List<WSUIDraggable>(10);

		private DoctorRow.PatientCardsComparer _comparer = new DoctorRow.PatientCardsComparer();

		private Vector3 originalWatermarkPos;

		private Vector3 originalPortraitPos;

		public ActorHuman Doctor { get; private set; }

		public List<HUDActorTrait> _traits { get; private set; } = new List<HUDActorTrait>(10);

		public List<HUDActorTraitHover> _traitHovers { get; private set; } = new List<HUDActorTraitHover>(10);

		public HUDActorTraitHover _lastHoveredTrait { get; private set; }

		public DoctorRestMarker RestMarker
		{
			get
			{
				return this.doctorRestMarker;
			}
		}

		public int ContentsCount
		{
			get
			{
				return this._lineupContents.Count;
			}
		}

		/// <summary>
		/// Out-of-range ids clamp to the nearest end, so -1 gives the first entry and a large id
		/// the last; only an empty list yields null.
		/// </summary>
		public WSUIDraggable GetContentAt(int id)
		{
			if (this.ContentsCount <= 0)
			{
				return null;
			}
			return this._lineupContents[Mathf.Clamp(id, 0, this.ContentsCount - 1)];
		}

		public Vector3 DoctorCardEndPosition
		{
			get
			{
				return this.cardEndReference.position;
			}
		}

		public override void Awake()
		{
			base.Awake();
			this.plaque.SetActive(false);
			this.doctorRestMarker.Initialize(this);
			this.doctorRestMarker.gameObject.SetActive(false);
			this.doctorRestMarkerGhost.gameObject.SetActive(false);
			// Base positions are saved once, so AssignDoctor and RefreshEnergyWatermark can reset
			// them before applying a random offset, which keeps offsets from piling up across
			// calls.
			this.originalWatermarkPos = this.tirednessWatermark.transform.localPosition;
			this.originalPortraitPos = this.portrait.transform.localPosition;
		}

		private void OnEnable()
		{
			Events.Actors.States.OnTraitAdded.Subscribe(new Action<string, Actor>(this.OnTraitAdded));
			// Trait removal goes to the same handler as addition, since both only need
			// PopulateTraits to redraw the icons.
			Events.Actors.States.OnTraitRemoved.Subscribe(new Action<string, Actor>(this.OnTraitAdded));
			Events.Actors.States.OnAddToBehaviour.Subscribe(new Action<Actor>(this.OnAddToBehaviour));
			// Ghosts left visible when the row was disabled are hidden again on re-enable.
			this.DisposeDragDropGhost();
			this.DisposeRestMarkerGhost();
		}

		private void OnDisable()
		{
			Events.Actors.States.OnTraitAdded.Unsubscribe(new Action<string, Actor>(this.OnTraitAdded));
			Events.Actors.States.OnTraitRemoved.Unsubscribe(new Action<string, Actor>(this.OnTraitAdded));
			Events.Actors.States.OnAddToBehaviour.Unsubscribe(new Action<Actor>(this.OnAddToBehaviour));
		}

		private void OnTraitAdded(string traitID, Actor actor)
		{
			if (actor != this.Doctor)
			{
				return;
			}
			this.PopulateTraits();
		}

		private void OnAddToBehaviour(Actor actor)
		{
			if (actor != this.Doctor)
			{
				return;
			}
			// Passing false makes the status area redraw even when the energy level is unchanged,
			// since the doctor's behaviour has just changed.
			this.RefreshMarkers(false);
		}

		public void AssignDoctor(ActorHuman doctor)
		{
			this.plaque.SetActive(true);
			this.Doctor = doctor;
			this.doctorName.SetText(doctor.ToStringShort(), true);
			this.portrait.SetAvatar(doctor, true);
			this.PopulateTraits();
			// The persisted rest position is copied into the '_temp' params, which every later
			// edit acts on until DisposeCards commits them.
			int restMarkerSet = (int)this.Doctor.GetParam("restMarkerSet");
			int operationsTillRest = (int)this.Doctor.GetParam("operationsTillRest");
			this.SetTempRestOverride(restMarkerSet > 0, operationsTillRest);
			this.RefreshMarkers(true);
			this.RefreshEnergyMarkerPositions();
			this.doctorRestMarker.gameObject.SetActive(true);
			this._scrollOffset = 0;
			this._lastEnergyLevel = -11;
			this.portrait.transform.localPosition = this.originalPortraitPos;
			MonoSingleton<AdmissionTableManager>.Instance.SetRandomPosition(this.portrait.transform, doctor, 17, 0.25f, 5f, 0f);
		}

		/// <summary>
		/// Checks run in this order: force wins; a card already in this row can always be
		/// rearranged; a seventh card is refused; a card coming from a doctor box passes even while
		/// the tutorial blocks operations; otherwise the tutorial block decides. The cast assumes
		/// an AdmissionPatientCard.
		/// </summary>
		public override bool CanAddCard(PatientCard card, bool force = false)
		{
			AdmissionPatientCard admissionPatientCard = card as AdmissionPatientCard;
			if (force)
			{
				return true;
			}
			if (admissionPatientCard.CurrentBox == this)
			{
				return true;
			}
			if (base.Cards.Count >= 6)
			{
				return false;
			}
			if (admissionPatientCard.InDoctorBox)
			{
				return true;
			}
			if (!this.CanAssign(force))
			{
				return false;
			}
			return true;
		}

		private bool CanAssign(bool force = false)
		{
			// The tutorial value is read as DecisionType flags; assignment is blocked only while
			// its Operate bit is set and force is false.
			return (((AdmissionTableManager.DecisionType)((int)TutorialManager.GetTutorialValue("OperationDecisionBlock"))) & AdmissionTableManager.DecisionType.Operate) == AdmissionTableManager.DecisionType.None || force;
		}

		public void PopulateTraits()
		{
			// Each icon slot shows the trait at the same index. Slots past the trait count, or
			// every slot when Traits is null, are hidden, and a trait without an icon keeps
			// whatever texture the slot already had.
			for (int i = 0; i < this.traits.Length; i++)
			{
				if (this.Doctor.Traits == null || i >= this.Doctor.Traits.Count)
				{
					this.traits[i].gameObject.SetActive(false);
				}
				else
				{
					this.traits[i].gameObject.SetActive(true);
					if (this.Doctor.Traits[i].Icon != null)
					{
						this.traits[i].material.mainTexture = this.Doctor.Traits[i].Icon.texture;
					}
				}
			}
		}

		public override void InsertCardIntoRightPlace(PatientCard card)
		{
			base.Cards.Remove(card);
			// temp_target_pos is 1-based with 0 meaning no target, so after subtracting one, -1
			// appends. Example: with 4 cards left, a target of 2 gives index 1.
			int targetPos = (int)card.Patient.GetParam("temp_target_pos") - 1;
			if (base.Cards.Count == 0 || targetPos == -1 || targetPos >= base.Cards.Count)
			{
				base.Cards.Add(card);
			}
			else
			{
				// A first patient already in surgery stays first, because the insert index is then
				// clamped to at least 1. Example: a target of 1 (index 0) while card 0 is being
				// operated inserts at index 1.
				int minIndex = base.Cards[0].Patient.HasBehaviourOfType(BehaviourType.Operate, true) ? 1 : 0;
				int index = Mathf.Clamp(targetPos, minIndex, base.Cards.Count - 1);
				base.Cards.Insert(index, card);
			}
			// Clearing the target means a later reinsert without a new target appends.
			card.Patient.SetParamModifier("temp_target_pos", 0f);
		}

		/// <summary>
		/// Simulates the doctor working through the queue in order, tracking energy in raw units
		/// and elapsed time. It flags each waiting patient whose estimated time till death would
		/// pass before their operation starts.
		/// </summary>
		public void UpdateCardsDeathMarker()
		{
			int energy = this.Doctor.Energy;
			int fullEnergy = 10 * Actor.STAT_RESOLUTION;
			int restIndex = this.DoctorRestMarkerTargetID;
			if (restIndex < 0)
			{
				restIndex = 0;
			}
			int elapsedTime = 0;
			for (int i = 0; i < base.Cards.Count; i++)
			{
				PatientCard patientCard = base.Cards[i];
				AIBehaviourOperate currentBehaviour = patientCard.Patient.GetCurrentBehaviour<AIBehaviourOperate>(false);
				if (currentBehaviour != null)
				{
					// A patient already in surgery adds only the remaining energy and time of that
					// operation.
					energy -= currentBehaviour.CalculateEnergyRemainingToSpend();
					elapsedTime += currentBehaviour.GetTimeRemaining();
				}
				else
				{
					ActorStateInjury firstHealableState = patientCard.Patient.GetFirstHealableState();
					if (firstHealableState != null)
					{
						// A rest is inserted at the rest marker's slot, or once energy has sunk to
						// minus a full bar; that collapse case doubles the rest time. Either way
						// 40 is added first, and energy refills to the full 10 points.
						if (restIndex == i || energy <= -fullEnergy)
						{
							elapsedTime += 40;
							int restTimeRemaining = AIBehaviourRestingPlaceLoop.GetRemainingRestTime(this.Doctor);
							if (energy <= -fullEnergy)
							{
								restTimeRemaining *= 2;
							}
							elapsedTime += restTimeRemaining;
							energy = fullEnergy;
						}
						(patientCard as AdmissionPatientCard).ToggleWillBeDeadMarker(elapsedTime >= firstHealableState.EstimateTimeTillDeath(false), null);
						// After the mark, the operation's energy cost (in points, scaled to raw
						// units), its duration and a fixed 45 between patients are charged before
						// the next card.
						energy -= AIBehaviourOperate.CalculateEnergyCostToHeal(patientCard.Patient, this.Doctor) * Actor.STAT_RESOLUTION;
						elapsedTime += AIBehaviourOperate.CalculateTotalOperationTime(patientCard.Patient, this.Doctor);
						elapsedTime += 45;
					}
				}
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			this.DisposeDoctor();
		}

		public void DisposeDoctor()
		{
			// The doctor is cleared before the markers refresh, so RefreshEnergyMarkerPositions
			// uses -1 as the rest position.
			this.Doctor = null;
			this.DisposeTraits();
			this._lineupContents.Clear();
			this.plaque.SetActive(false);
			this.RefreshEnergyMarkerPositions();
			this.doctorRestMarker.gameObject.SetActive(false);
			this.doctorRestMarkerGhost.gameObject.SetActive(false);
		}

		public void MoveRestMarkerGhost(Vector3 position)
		{
			this.doctorRestMarkerGhost.gameObject.SetActive(true);
			this.doctorRestMarkerGhost.position = position;
		}

		public void DisposeRestMarkerGhost()
		{
			this.doctorRestMarkerGhost.gameObject.SetActive(false);
		}

		public void MoveDragDropGhost(int targetId)
		{
			bool isVisible;
			// Clamping to Cards.Count allows the slot just past the last card, where a dropped
			// card would be appended. Passing true keeps the ghost at normal depth even when off
			// the visible strip.
			Vector3 varPos = this.GetCardPositionByID(Mathf.Clamp(targetId, 0, base.Cards.Count), out isVisible, true, 0);
			this.dragDropGhost.gameObject.SetActive(true);
			this.dragDropGhost.position = varPos;
		}

		public Vector3 GetMarkerPosByID(int id, int minID = -1)
		{
			bool isVisible;
			// Marker id n sits at card slot n-1, in the gap before card n; minID -1 allows the
			// slot before the first card. An id of -1 is pushed a further 1.5 card widths toward
			// positive x.
			Vector3 cardPositionByID = this.GetCardPositionByID(id - 1, out isVisible, true, minID);
			if (id == -1)
			{
				cardPositionByID.x += this._cardWidth * 1.5f;
			}
			return cardPositionByID;
		}

		public void DisposeDragDropGhost()
		{
			this.dragDropGhost.gameObject.SetActive(false);
		}

		public override bool TryAddCard(PatientCard card, bool force = true)
		{
			// The six-card cap is checked first so the player gets a message; moving a card within
			// this row is exempt.
			if (card.CurrentBox != this && base.Cards.Count >= 6)
			{
				this.DisposeDragDropGhost();
				Events.UI.Other.OnAdmissionInteriorCommunicate.Invoke(GameData.Lang[DoctorRow.TOO_MANY_PATIENTS_ERROR]);
				return false;
			}
			if (this.Doctor == null)
			{
				return false;
			}
			// When the base refuses the card, its lineup priority is removed before returning
			// false.
			if (!base.TryAddCard(card, force))
			{
				(card as AdmissionPatientCard).RemoveLineupPriority();
				return false;
			}
			// Card width is measured from the first card that enters; the visible count depends on
			// it, so both are set together and then kept.
			if (Mathf.Approximately(this._cardWidth, 0f))
			{
				this._cardWidth = card.GetCardWidth();
				this._maxVisibleCards = this.GetMaxVisibleCardsCount();
			}
			this.RefreshEnergyMarkerPositions();
			this.UpdateCardsDeathMarker();
			this.RefreshLineupContents();
			// patientQueue gets the queue length only when the first patient can be operated on;
			// otherwise it gets 0.
			this.Doctor.SetParamModifier("patientQueue", (base.Cards.Count > 0 && AIBehaviourOperate.CanOperate(base.Cards[0].Patient, this.Doctor)) ? base.Cards.Count : 0);
			return true;
		}

		public override void RemoveCard(PatientCard card)
		{
			base.RemoveCard(card);
			card.transform.localScale = Vector3.one;
			AdmissionPatientCard admissionPatientCard = card as AdmissionPatientCard;
			admissionPatientCard.RemoveLineupPriority();
			admissionPatientCard.SetSpecialOperationOFF();
			// If the temporary rest points past the shrunken queue, it is pulled back to the new
			// end. Example: rest after 4 of 4 cards, one card removed, so operationsTillRest_temp
			// becomes 3.1 and reads back as 3.
			if ((int)this.Doctor.GetParam("restMarkerSet_temp") > 0 && (int)this.Doctor.GetParam("operationsTillRest_temp") > base.Cards.Count)
			{
				this.Doctor.SetParamModifier("operationsTillRest_temp", (float)base.Cards.Count + 0.1f);
			}
			this.UpdateDoctorRestMarker(false);
			this.RefreshEnergyMarkerPositions();
			this.UpdateCardsDeathMarker();
			this.RefreshLineupContents();
			this.Doctor.SetParamModifier("patientQueue", base.Cards.Count);
		}

		/// <summary>
		/// Inserts the rest marker before the card at its position. Example: cards A, B, C with
		/// rest 2 give A, B, marker, C. Rest -1 is treated as 0, so the marker comes first, and a
		/// position at or past the end appends it, so an empty row holds only the marker.
		/// </summary>
		private void RefreshLineupContents()
		{
			this._lineupContents.Clear();
			int restMarkerPositionID = this.GetRestMarkerPositionID();
			if (restMarkerPositionID == -1)
			{
				restMarkerPositionID = 0;
			}
			for (int i = 0; i < base.Cards.Count; i++)
			{
				if (i == restMarkerPositionID)
				{
					this._lineupContents.Add(this.RestMarker);
				}
				this._lineupContents.Add(base.Cards[i].CardDrag);
			}
			if (restMarkerPositionID >= base.Cards.Count)
			{
				this._lineupContents.Add(this.RestMarker);
			}
		}

		/// <summary>
		/// Each energy marker recomputes its position first. When two neighbours land after the
		/// same card, the earlier one is hidden, and any marker on the rest marker's slot is hidden
		/// too. With no doctor, the rest id is -1.
		/// </summary>
		public void RefreshEnergyMarkerPositions()
		{
			int restMarkerID = (this.Doctor == null) ? -1 : this.GetRestMarkerPositionID();
			for (int i = 0; i < this.energyStateMarkers.Length; i++)
			{
				DoctorEnergyMarker doctorEnergyMarker = this.energyStateMarkers[i];
				doctorEnergyMarker.RefreshPosition();
				if (i > 0)
				{
					DoctorEnergyMarker previousMarker = this.energyStateMarkers[i - 1];
					if (previousMarker.LastCardID == doctorEnergyMarker.LastCardID)
					{
						previousMarker.gameObject.SetActive(false);
					}
				}
				if (restMarkerID == doctorEnergyMarker.LastCardID)
				{
					doctorEnergyMarker.gameObject.SetActive(false);
				}
			}
		}

		public override void OnSelect()
		{
			// Selecting this row while another card box is selected moves that box's current card
			// here; nothing happens with no selection or when the lineup board is selected.
			if (MonoSingleton<AdmissionTableManager>.Instance.Selected == null || MonoSingleton<AdmissionTableManager>.Instance.Selected is LineupBoard)
			{
				return;
			}
			PatientCard currentCard = (MonoSingleton<AdmissionTableManager>.Instance.Selected as AdmissionPatientCardBox).CurrentCard;
			if (currentCard)
			{
				currentCard.TryAssignBox(this, false, true);
			}
		}

		public override void OnHover()
		{
			base.OnHover();
			// Hover drop previews are for gamepad only; while a card is held, the ghost marks the
			// end of the queue.
			if (!PlayerAgentBase.GamepadInUse)
			{
				return;
			}
			if (MonoSingleton<AdmissionTableManager>.Instance.LineupBoard.HoldingACardToDrop)
			{
				this.MoveDragDropGhost(base.Cards.Count);
			}
		}

		public override void OnDehover()
		{
			base.OnDehover();
			if (!PlayerAgentBase.GamepadInUse)
			{
				return;
			}
			this.DisposeDragDropGhost();
		}

		public void OnToggleTraitDetails(HUDActorTrait trait, bool toggle)
		{
		}

		public void DisposeTraits()
		{
		}

		public void Scroll(int direction)
		{
			// Changes the first visible card index by direction and clamps it; with no visible
			// capacity the offset resets to 0.
			if (this.GetMaxVisibleCardsCount() == 0)
			{
				this._scrollOffset = 0;
				return;
			}
			this._scrollOffset += direction;
			this.ClampScrolOffset();
		}

		public void ResetScroll()
		{
			this._scrollOffset = 0;
		}

		/// <summary>
		/// Scrolls so cardID falls inside the visible strip; -1 resets the scroll. Example with 5
		/// visible, 10 cards and offset 0: card 7 gives offset 3, and card 2 gives offset 1. Card 7
		/// at offset 3 leaves the offset at 3.
		/// </summary>
		public void EnsureCardVisibility(int cardID)
		{
			if (cardID == -1)
			{
				this.ResetScroll();
				return;
			}
			int maxVisibleCardsCount = this.GetMaxVisibleCardsCount();
			if (cardID - this._scrollOffset > maxVisibleCardsCount - 1)
			{
				this._scrollOffset = cardID - maxVisibleCardsCount + 1;
			}
			else if (maxVisibleCardsCount - cardID > -1)
			{
				this._scrollOffset = cardID - 1;
			}
			this.ClampScrolOffset();
		}

		private void ClampScrolOffset()
		{
			int maxVisibleCardsCount = this.GetMaxVisibleCardsCount();
			// The range is 0 to Count minus visible minus one, never negative. Example: 10 cards
			// with 5 visible allow 0..4.
			this._scrollOffset = Mathf.Clamp(this._scrollOffset, 0, Mathf.Max(0, base.Cards.Count - maxVisibleCardsCount - 1));
		}

		/// <summary>
		/// While the doctor is in the resting behaviour, the timer area replaces the tiredness
		/// watermark. With no break time and no collapse it shows the energy status text; otherwise
		/// it shows the remaining rest time. Collapse switches the header, frame and text to the
		/// collapsed colours.
		/// </summary>
		private void RefreshTimer(bool checkLastEnergyLevel = true)
		{
			if (this.Doctor.GetCurrentBehaviour<AIBehaviourRestingPlaceLoop>(true) != null)
			{
				this.timeParent.SetActive(true);
				this.tirednessWatermark.gameObject.SetActive(false);
				if (this.Doctor.GetParam("breakTime") == 0f && !this.Doctor.HasState("completely_exhausted"))
				{
					int energyLevel = this.GetEnergyLevel(int.MinValue);
					// An unchanged level returns here, before the header and colour updates below.
					if (checkLastEnergyLevel && this._lastEnergyLevel == energyLevel)
					{
						return;
					}
					this._lastEnergyLevel = energyLevel;
					string energyStatusKey = this.GetEnergyStatusKey(energyLevel);
					this.restTime.SetText(GameData.Lang[energyStatusKey], true);
				}
				else
				{
					int remainingRestTime = AIBehaviourRestingPlaceLoop.GetRemainingRestTime(this.Doctor);
					RealTimeUtility.FillDayOrTimeBuilderIntoTMPText(this.restTime, remainingRestTime, true, 1440);
				}
				if (this.Doctor.HasState("completely_exhausted"))
				{
					this.restBackground.material.color = this.collapsedFrameColor;
					this.restHeader.SetText(GameData.Lang[DoctorRow.COLLAPSED_TEXT], true);
					this.restHeader.color = this.collapsedTextColor;
					this.restTime.color = this.collapsedTextColor;
					return;
				}
				this.restBackground.material.color = this.restingColor;
				this.restHeader.SetText(GameData.Lang[DoctorRow.RESTING_TEXT], true);
				this.restHeader.color = this.restingColor;
				this.restTime.color = this.restingColor;
				return;
			}
			else
			{
				this.timeParent.SetActive(false);
				this.tirednessWatermark.gameObject.SetActive(true);
			}
		}

		public override void RefreshCardsList()
		{
			this.RemakeCardPriorities();
			this.RefreshEnergyMarkerPositions();
			this.UpdateCardsDeathMarker();
			this.RefreshLineupContents();
		}

		public void SortCardsByLineupPriority()
		{
			// The comparer puts higher LineupPriority first, so sorting after RemakeCardPriorities
			// keeps the current order.
			base.Cards.Sort(this._comparer);
		}

		/// <summary>
		/// Assigns strictly falling priorities in list order with growing gaps: 990, 970, 940 and
		/// 900 for the first four cards.
		/// </summary>
		private void RemakeCardPriorities()
		{
			int priority = 1000;
			for (int i = 0; i < base.Cards.Count; i++)
			{
				(base.Cards[i] as AdmissionPatientCard).SetLineupPriority(priority -= (i + 1) * 10);
			}
		}

		private void RefreshEnergyWatermark(bool checkLastEnergyLevel = true)
		{
			// Skipped while resting, when the timer area is shown instead. _lastEnergyLevel is
			// shared with RefreshTimer, and in any given state only one of the two reaches its
			// check.
			if (this.Doctor.GetCurrentBehaviour<AIBehaviourRestingPlaceLoop>(true) != null)
			{
				return;
			}
			ActorSideDataWorker sideData = this.Doctor.GetSideData<ActorSideDataWorker>();
			// A doctor whose assigned building differs from the job's default building shows that
			// building's name instead of the energy status.
			bool hasOtherAssignment = sideData.AssignedBuildingType != GameData.Units[this.Doctor.Job].default_building;
			int energyLevel = this.GetEnergyLevel(int.MinValue);
			if (checkLastEnergyLevel && this._lastEnergyLevel == energyLevel)
			{
				return;
			}
			this._lastEnergyLevel = energyLevel;
			string key = this.GetEnergyStatusKey(energyLevel);
			Color color = ActorStateInjury.GetColorById(energyLevel);
			// Negative levels use different darkening factors (0.8 for the backdrop, 0.94 for the
			// text) from other levels (0.6 and 0.88).
			this.tirednessWatermark.material.color = color.Darken((energyLevel < 0) ? 0.8f : 0.6f);
			this.tirednessValue.SetText(hasOtherAssignment ? GameData.Lang[sideData.AssignedBuildingType] : GameData.Lang[key], true);
			this.tirednessValue.color = color.Darken((energyLevel < 0) ? 0.94f : 0.88f);
			this.tirednessWatermark.transform.localPosition = this.originalWatermarkPos;
			MonoSingleton<AdmissionTableManager>.Instance.SetRandomPosition(this.tirednessWatermark.transform, this.Doctor, 19, 0.25f, 30f, 0f);
		}

		protected override void OnCardAdded(PatientCard card)
		{
			base.OnCardAdded(card);
			this.RefreshMarkers(true);
		}

		protected override void OnCardRemoved(PatientCard card)
		{
			base.OnCardRemoved(card);
			this.RefreshMarkers(true);
		}

		/// <summary>
		/// Decides whether a notice replaces the status area. A first card not in surgery, whose
		/// patient can't be operated on, gives the resource warning. Otherwise, if the doctor's bed
		/// in the surgical ward holds a patient with no health left, the body notice shows only
		/// when every cemetery worker is in the resting behaviour, or there are none.
		/// </summary>
		private bool ShouldShowDeadPatientInfo(out string infoText)
		{
			infoText = "";
			if (this.Doctor == null)
			{
				return false;
			}
			ActorHuman patient = null;
			if (base.Cards.Count > 0)
			{
				AdmissionPatientCard admissionPatientCard = base.Cards[0] as AdmissionPatientCard;
				if (admissionPatientCard != null && !admissionPatientCard.IsBeingOperated)
				{
					patient = base.Cards[0].Patient;
				}
			}
			if (patient != null && !AIBehaviourOperate.CanOperate(patient, this.Doctor))
			{
				infoText = GameData.Lang[DoctorRow.NO_MEDICINE_ERROR];
				return true;
			}
			PlayerHuman playerHuman = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
			HolderSlot holderSlot = WorkerActorsManager.FindDoctorsPatientBed(this.Doctor, playerHuman.Actors.FindBuilding("hospital_surgical_ward", "", 0));
			if (holderSlot == null)
			{
				return false;
			}
			ActorHuman actorInside = holderSlot.GetActorInside(0);
			if (actorInside == null)
			{
				return false;
			}
			if (actorInside.Health > 0)
			{
				return false;
			}
			// The pooled list is handed back after the scan; infoText is set even when the result
			// is false.
			List<Actor> cemeteryWorkers = ObjectPool.GetFromGenericPool<List<Actor>>();
			playerHuman.Actors.GetAllActorsAssignedToBuilding(ref cemeteryWorkers, "cemetery");
			bool hasAvailableWorker = false;
			foreach (Actor actor in cemeteryWorkers)
			{
				ActorHuman human;
				if ((human = (actor as ActorHuman)) != null && !human.HasBehaviourOfType(BehaviourType.RestingPlaceLoop, true))
				{
					hasAvailableWorker = true;
					break;
				}
			}
			ObjectPool.ReturnToGenericPool<List<Actor>>(cemeteryWorkers);
			infoText = GameData.Lang[DoctorRow.DEAD_PATIENT_INFO];
			return !hasAvailableWorker;
		}

		private void RefreshMarkers(bool checkLastEnergyLevel = true)
		{
			string deadPatientInfo;
			// The notice takes over the status area, hiding both the timer and the watermark.
			if (this.ShouldShowDeadPatientInfo(out deadPatientInfo))
			{
				this.timeParent.SetActive(false);
				this.tirednessWatermark.gameObject.SetActive(false);
				this.additionalInfo.gameObject.SetActive(true);
				this.additionalInfo.SetText(deadPatientInfo, true);
				return;
			}
			this.RefreshTimer(checkLastEnergyLevel);
			this.RefreshEnergyWatermark(checkLastEnergyLevel);
			this.additionalInfo.gameObject.SetActive(false);
		}

		/// <summary>
		/// Maps whole energy points to a level: 9+ gives 4, 6–8 gives 3, 3–5 gives 2, 0–2 gives 1,
		/// -1 to -4 gives 0, and -5 or below gives -1. int.MinValue means read the doctor's current
		/// energy.
		/// </summary>
		public int GetEnergyLevel(int energy = -2147483648)
		{
			if (energy == -2147483648)
			{
				energy = this.Doctor.Energy / Actor.STAT_RESOLUTION;
			}
			int energyLevel;
			if (energy >= 9)
			{
				energyLevel = 4;
			}
			else if (energy >= 6)
			{
				energyLevel = 3;
			}
			else if (energy > 2)
			{
				energyLevel = 2;
			}
			else if (energy > -1)
			{
				energyLevel = 1;
			}
			else if (energy > -5)
			{
				energyLevel = 0;
			}
			else
			{
				energyLevel = -1;
			}
			return energyLevel;
		}

		private string GetEnergyStatusKey(int energyLevel)
		{
			string statusKey;
			// Any level outside 0..4 falls to the -1 key.
			switch (energyLevel)
			{
			case 0:
				statusKey = "doctor_energy_0";
				break;
			case 1:
				statusKey = "doctor_energy_1";
				break;
			case 2:
				statusKey = "doctor_energy_2";
				break;
			case 3:
				statusKey = "doctor_energy_3";
				break;
			case 4:
				statusKey = "doctor_energy_4";
				break;
			default:
				statusKey = "doctor_energy_-1";
				break;
			}
			return statusKey;
		}

		public override Vector3 GetCardPosition(PatientCard card)
		{
			int index = base.Cards.IndexOf(card);
			bool isVisible;
			return this.GetCardPositionByID(index, out isVisible, false, 0);
		}

		public override float GetCardScale(PatientCard card)
		{
			// Cards outside the visible strip get scale 0, so they are not shown.
			if (!this.IsCardVisible(card))
			{
				return 0f;
			}
			return base.GetCardScale(card);
		}

		public bool IsCardVisible(PatientCard card)
		{
			int index = base.Cards.IndexOf(card);
			bool isVisible;
			this.GetCardPositionByID(index, out isVisible, false, 0);
			return isVisible;
		}

		/// <summary>
		/// Cards stack toward negative local x from cardHolder, one card width plus padding per
		/// slot. After subtracting the scroll offset, slots from minimalID to _maxVisibleCards
		/// inclusive are visible; others clamp to the nearest end slot and, unless ignoreVisibilty
		/// is set, move to z -0.1. Example: width 0.1, offset 2 and index 5 give slot 3 at x minus
		/// 0.312.
		/// </summary>
		private Vector3 GetCardPositionByID(int index, out bool isVisible, bool ignoreVisibilty = false, int minimalID = 0)
		{
			index -= this._scrollOffset;
			Vector3 localPosition = this.cardHolder.localPosition;
			if (index < minimalID || index > this._maxVisibleCards)
			{
				if (!ignoreVisibilty)
				{
					localPosition.z = -0.1f;
				}
				isVisible = false;
			}
			else
			{
				isVisible = true;
			}
			localPosition.x += -((this._cardWidth + 0.004f) * (float)Mathf.Clamp(index, minimalID, this._maxVisibleCards));
			return base.transform.TransformPoint(localPosition);
		}

		public Vector3 GetDoctorRestMarkerPosition(int targetID = -2147483648, int minID = -1)
		{
			// int.MinValue means use the current temporary rest target.
			if (targetID == -2147483648)
			{
				targetID = this.DoctorRestMarkerTargetID;
			}
			return this.GetMarkerPosByID(targetID, minID);
		}

		public bool IsRestMarkerVisible()
		{
			return base.Cards.Count > 0;
		}

		public int GetRestMarkerPositionID()
		{
			return this.DoctorRestMarkerTargetID;
		}

		public void OverrideDoctorRestMarkerPosition(int newPos)
		{
			// -1 clears the temporary rest; any other value places the marker after that many
			// cards.
			if (newPos == -1)
			{
				this.SetTempRestOverride(false, 0);
			}
			else
			{
				this.SetTempRestOverride(true, newPos);
			}
			this.RestMarker.RefreshLabel(newPos == -1);
			this.UpdateDoctorRestMarker(false);
		}

		public void OverrideDoctorRestMarkerPosition(AdmissionPatientCard afterPatient)
		{
			// Places the rest after the given card; a card not in the row gives IndexOf -1, so 0,
			// which is a rest before the first card.
			this.OverrideDoctorRestMarkerPosition(base.Cards.IndexOf(afterPatient) + 1);
		}

		public void UpdateDoctorRestMarker(bool resetRestMarker = false)
		{
			if (resetRestMarker)
			{
				this.SetTempRestOverride(false, 0);
				this.RestMarker.RefreshLabel(true);
			}
			this.RefreshEnergyMarkerPositions();
			this.RefreshLineupContents();
			this.UpdateCardsDeathMarker();
		}

		/// <summary>
		/// Returns the cached count once it is set. Before that, it returns 0 for an empty row, or
		/// the cardHolder-to-cardHolderEnd distance divided by the card width.
		/// </summary>
		public int GetMaxVisibleCardsCount()
		{
			if (this._maxVisibleCards != 0)
			{
				return this._maxVisibleCards;
			}
			if (base.Cards.Count == 0)
			{
				return 0;
			}
			return (int)(Mathf.Abs(this.cardHolder.InverseTransformPoint(this.cardHolderEnd.transform.position).x) / this._cardWidth);
		}

		/// <summary>
		/// Drains energy (raw units) by each operation's cost and returns the 1-based count of
		/// cards after which energy reaches 0; at the rest slot energy refills to 10 plus
		/// restOffset points. It returns -1 when starting energy is 0 or less, or when
		/// ignoreBeforeRestMarker is set with no rest, and Count+2 if energy never runs out.
		/// Example: 5 points, costs of 2 each and no rest reached go 3, 1, -1, returning 3.
		/// </summary>
		public int GetMarkerPositionIDByEnergy(int energy, bool ignoreBeforeRestMarker = false, int restOffset = 0)
		{
			if (energy <= 0)
			{
				return -1;
			}
			int restMarkerPositionID = this.GetRestMarkerPositionID();
			if (ignoreBeforeRestMarker && restMarkerPositionID == -1)
			{
				return -1;
			}
			int i = ignoreBeforeRestMarker ? restMarkerPositionID : 0;
			while (i < base.Cards.Count)
			{
				if (restMarkerPositionID == i)
				{
					energy = (10 + restOffset) * Actor.STAT_RESOLUTION;
				}
				AIBehaviourOperate aibehaviourOperate = base.Cards[i].Patient.CurrentBehaviour as AIBehaviourOperate;
				if (aibehaviourOperate != null)
				{
					energy -= aibehaviourOperate.CalculateEnergyRemainingToSpend();
				}
				else
				{
					energy -= AIBehaviourOperate.CalculateEnergyCostToHeal(base.Cards[i].Patient, this.Doctor) * Actor.STAT_RESOLUTION;
				}
				if (energy <= 0)
				{
					return i + 1;
				}
				i++;
			}
			return base.Cards.Count + 2;
		}

		public override void DisposeCards(bool immediate = true)
		{
			// Before the cards are released, a set temporary rest becomes the persisted rest;
			// otherwise both pairs are cleared.
			if (this.Doctor)
			{
				if (this.IsDoctorRestSet)
				{
					this.SetRestOverride(true, this.DoctorRestMarkerTargetID);
				}
				else
				{
					this.SetRestOverride(false, 0);
					this.SetTempRestOverride(false, 0);
				}
			}
			base.DisposeCards(immediate);
		}

		protected override void CarryOutDecision(ActorHuman patient)
		{
			this.RemakeCardPriorities();
			// Stores a 1-based doctor index with the same 0.1 margin as the rest params.
			patient.SetParamModifier("DoctorToOperate", (float)this.Doctor.Index + 1.1f);
			base.CarryOutDecision(patient);
		}

		private bool IsDoctorRestSet
		{
			get
			{
				// Params written as 1 or 0 are compared against 0.1 rather than tested for
				// equality.
				return this.Doctor.GetParam("restMarkerSet_temp") > 0.1f;
			}
		}

		public int DoctorRestMarkerTargetID
		{
			get
			{
				if (!this.IsDoctorRestSet)
				{
					return -1;
				}
				return (int)this.Doctor.GetParam("operationsTillRest_temp");
			}
		}

		private void SetTempRestOverride(bool doOverride, int newPos = 0)
		{
			this.Doctor.SetParamModifier("restMarkerSet_temp", doOverride ? 1f : 0f);
			// Adding 0.1 lets the (int) cast in DoctorRestMarkerTargetID return newPos even if the
			// stored float reads slightly low.
			this.Doctor.SetParamModifier("operationsTillRest_temp", (float)newPos + 0.1f);
		}

		private void SetRestOverride(bool doOverride, int newPos = 0)
		{
			this.Doctor.SetParamModifier("restMarkerSet", doOverride ? 1f : 0f);
			this.Doctor.SetParamModifier("operationsTillRest", (float)newPos + 0.1f);
			// Committing also resets the temporary pair.
			this.SetTempRestOverride(false, 0);
		}

		private class PatientCardsComparer : IComparer<PatientCard>
		{
			/// <summary>
			/// Orders by falling LineupPriority, with entries that are not AdmissionPatientCard
			/// placed first; equal priorities compare as 0.
			/// </summary>
			public int Compare(PatientCard x, PatientCard y)
			{
				AdmissionPatientCard firstCard = x as AdmissionPatientCard;
				AdmissionPatientCard secondCard = y as AdmissionPatientCard;
				if (firstCard == null && secondCard == null)
				{
					return 0;
				}
				if (firstCard == null)
				{
					return -1;
				}
				if (secondCard == null)
				{
					return 1;
				}
				if (firstCard.LineupPriority >= secondCard.LineupPriority)
				{
					if (firstCard.LineupPriority <= secondCard.LineupPriority)
					{
						return 0;
					}
					return -1;
				}
				else
				{
					return 1;
				}
			}
		}
	}
}
