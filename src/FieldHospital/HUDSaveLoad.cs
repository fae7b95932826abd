/*
 * Runs one screen for both saving and loading game states, and IsLoading picks the mode. It lists
 * one slot per save file plus one empty slot for a new save. The selected slot is the target of
 * load, save and delete. Overwrite, delete, load and missing-chapter cases open a confirmation
 * panel whose localisation key both sets its text and tells Confirm what to do. While a key is
 * set, navigation is blocked and input goes to the panel. After a save the slot moves to the top
 * and is scrolled to on the next Update, and a new empty slot is added when the save filled one.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using static UnityEngine.InputSystem.InputAction;
using TMPro;
using Base;
using System;

namespace FieldHospital
{
	public class HUDSaveLoad : HUDView
	{
		#region CONSTS_MEMBERS
		public const int CONSOLE_SLOTS_COUNT = 10;
		#endregion
		#region Variables
		#region Serialised
		[SerializeField]
		private GameObject saveLoadPrefab;

		[SerializeField]
		private TMP_Text header;

		[SerializeField]
		private HUDScrollView slotsParent;

		[SerializeField]
		private GameObject loadButton;
		[SerializeField]
		private GameObject deleteButton;

		[SerializeField]
		private GameObject loadKBMouseButton;
		[SerializeField]
		private GameObject deleteKBMouseButton;

		[SerializeField]
		private TMP_Text saveButtonLabel;
		[SerializeField]
		private TMP_Text saveKBMouseButtonLabel;

		[Header("Confirmation")]
		[SerializeField]
		private GameObject confirmationParent;
		[SerializeField]
		private TMP_Text confirmationText;

		[SerializeField]
		private GameObject confirmButtonKBM;
		[SerializeField]
		private GameObject confirmButtonGamepad;

		[SerializeField]
		private TextLocalised confirmButtonNOKBM;
		[SerializeField]
		private TextLocalised confirmButtonNOGamepad;

		[SerializeField]
		private bool _isLoading = false;

		[SerializeField]
		private bool loadConfirmation = false;

		#endregion
		#region Private
		private static readonly string LOAD_HEADER = "Header_Load";
		private static readonly string SAVE_HEADER = "Header_Save";

        private static readonly string OVERWRITE_CONFIRMATION = "SaveLoad_OverwriteConfirmation";
        private static readonly string DELETE_CONFIRMATION = "SaveLoad_DeleteConfirmation";
        private static readonly string LOAD_CONFIRMATION = "SaveLoad_LoadConfirmation";

        private static readonly string NO_DLC_ERROR = "SaveLoad_MISSINGDLC";

		private RectTransform _recentlySavedSlot;

        private HUDSaveLoadScrollElement _selectedSlot;
        #endregion
		#endregion
		#region Methods
		#region Main
		/// <summary>
		/// Setting null hides the load and delete buttons; any slot shows them.
		/// </summary>
		public HUDSaveLoadScrollElement SelectedSlot
		{
			get { return _selectedSlot; }
			set 
			{
				_selectedSlot = value;

				loadButton.SetActive(_selectedSlot);
				loadKBMouseButton.SetActive(_selectedSlot);

				deleteButton.SetActive(_selectedSlot);
				deleteKBMouseButton.SetActive(_selectedSlot);
			}
		}

		/// <summary>
		/// First element of the scroll view, or null when it has none.
		/// </summary>
		private HUDSaveLoadScrollElement FirstAvailableSlot
		{
			get 
			{ 
				if(slotsParent.ElementsCount > 0)
				{ 
					return slotsParent.First as HUDSaveLoadScrollElement;
				}
				
				return null;
			}
		}

		public bool IsLoading
		{
			get { return _isLoading; }
			set 
			{
				_isLoading = value;
				SetLabelDescription();
			}
		}

		/// <summary>
		/// An empty confirmationLockit means no confirmation panel is open; canConfirm tells
		/// whether the open panel offers a confirm button.
		/// </summary>
		private string confirmationLockit, confirmationLockitSubpart;
		private bool canConfirm;
		#endregion
		#region Initialisation
		public override void Initialize()
		{
			base.Initialize();
			InitializeSlots();
		}

		protected override void OnActivate()
		{
			Base.Events.Generic.SaveState.OnSave += OnGameSaved;
			Base.Events.Generic.OnLanguageChanged += SetLabelDescription;

			header.SetText(GameData.Lang[ IsLoading ? LOAD_HEADER : SAVE_HEADER]);

			RefreshSlotStates();
			RefreshNavigation();
			SetLabelDescription();
		}

		private void InitializeSlots()
		{
			var saves = GameSave.GetSaveFiles();
			// Makes one slot per save file plus one more under a fresh name: 3 saves give 4 slots,
			// the last named by GetUniqueSlotName.
			for(int n = saves.Length + 1, i = 0; i < n; ++i)
			{
				HUDSaveLoadScrollElement newSlot = Instantiate(saveLoadPrefab).GetComponent<HUDSaveLoadScrollElement>();

				foreach (var text in newSlot.GetComponentsInChildren<TMP_Text>())
				{
					FontsManager.RefreshFonts(text);
				}

				string fileName;

				if(i < saves.Length)
				{
					fileName = saves[i];
				}
				else
				{
					fileName = GetUniqueSlotName();
				}		

				newSlot.SetContents(fileName, false);
				slotsParent.AddElement(newSlot);
				newSlot.InitializeHUDParent(this);
				
				//Select the first occupied slot
				_selectedSlot = FirstAvailableSlot;
			}
		}

		protected override void Update()
		{
			base.Update();

			// Set by OnGameSaved and used once here, so the view scrolls to the saved slot on the
			// frame after the reorder.
			if(_recentlySavedSlot != null)
			{
				slotsParent.ScrollTo(_recentlySavedSlot);
				_recentlySavedSlot = null;
			}	
		}

		/// <summary>
		/// Tries state1, state2 and so on, taking the first that no save file name contains. The
		/// check is by substring, so with saves state1 and state12, state1 is taken and state2 is
		/// returned.
		/// </summary>
		private string GetUniqueSlotName()
		{
			string[] saves = GameSave.GetSaveFiles();
			string newName;
			int index = 0;
			bool available = false;

			do
			{
				index++;
				newName = string.Format("state{0}", index);

				available = true;

				for(int i = 0; i < saves.Length; ++i)
				{
					if(saves[i].Contains(newName))
					{
						available = false;
						break;
					}
				}

			} while(available == false);

			return newName;
		}

		private void RefreshSlotStates()
		{
			foreach (var slotElement in slotsParent.Elements)
			{
				var slot = slotElement as HUDSaveLoadScrollElement;
				// In load mode empty slots are hidden; in save mode they are shown.
				if (slot.IsEmpty)
				{
					slot.gameObject.SetActive(!IsLoading);
				}

				slot.SetIsLoadState(IsLoading);
				slotElement.Activate();
			}
		}

		private void RefreshNavigation()
		{
			// Keeps the previous selection index, clamped to the new count: index 5 with 4 slots
			// selects index 3.
			int currentSelection = slotsParent.SelectionID;
			slotsParent.RefreshNavigation();

			if(slotsParent.ElementsCount > 0)
			{
				slotsParent.ForceSelectedElement( Mathf.Clamp(currentSelection, 0, slotsParent.ElementsCount - 1) );
			}
		}
		#endregion
		#region Deinitialisation
		protected override void OnDeactivate()
		{
			HideConfirmationCheck();
			Base.Events.Generic.SaveState.OnSave -= OnGameSaved;
			Base.Events.Generic.OnLanguageChanged -= SetLabelDescription;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			Base.Events.Generic.SaveState.OnSave -= OnGameSaved;
			Base.Events.Generic.OnLanguageChanged -= SetLabelDescription;
		}
		#endregion
		protected override void OnRefresh()
		{
		}

		private void OnGameSaved()
		{
			// Read before Refresh, whose fetch runs on later frames, so this tells whether the
			// slot was empty before this save.
			bool newSave = false;
			if (SelectedSlot != null)
            {
				newSave = SelectedSlot.IsEmpty;
				SelectedSlot.Refresh();
			}

			if (SelectedSlot)
			{
				// Moves the saved slot to the top of the list and selects it; scrolling to it is
				// left to Update.
				slotsParent.RemoveElement(SelectedSlot, false, false);
				SelectedSlot.transform.SetAsFirstSibling();
				slotsParent.AddElement(SelectedSlot);				
				slotsParent.ForceSelectedElement(0);

				RefreshNavigation();
				_recentlySavedSlot = SelectedSlot.transform as RectTransform;
			}

			// Overwriting an occupied slot adds nothing. Filling the empty slot appends a new
			// empty one, so one stays free.
			if (newSave == false)
			{
				return;
			}

			HUDSaveLoadScrollElement newSlot = Instantiate(saveLoadPrefab).GetComponent<HUDSaveLoadScrollElement>();
			newSlot.SetContents(GetUniqueSlotName(), IsLoading);
			slotsParent.AddElement(newSlot, false);

			RefreshNavigation();
		}

		private void SetLabelDescription()
		{
			string saveButtonText = "";
			if (_isLoading)
			{
				saveButtonText = GameData.Lang[LOAD_HEADER];
				// Falls back to fixed English text when the localisation key yields nothing.
				if (saveButtonText == null || saveButtonText.Length == 0)
					saveButtonText = "Load";
				saveButtonLabel.SetText(saveButtonText);
				saveKBMouseButtonLabel.SetText(saveButtonText);
				return;
			}

			saveButtonText = GameData.Lang[SAVE_HEADER];
			if (saveButtonText == null || saveButtonText.Length == 0)
				saveButtonText = "Save";
			saveButtonLabel.SetText(saveButtonText);
			saveKBMouseButtonLabel.SetText(saveButtonText);
		}

		/// <summary>
		/// In load mode, an empty slot is ignored and a save from a locked DLC chapter shows an
		/// error with no confirm button. Otherwise the state loads, after a confirmation when
		/// loadConfirmation is set. In save mode, an empty slot is written at once and an occupied
		/// one asks to overwrite.
		/// </summary>
		public void LoadSaveSelectedSlot()
		{
			if (SelectedSlot != null)
			{
				if (IsLoading)
				{
					if (SelectedSlot.IsEmpty)
					{
						return;
					}

					string errorSubPart;
					if (SelectedSlot.IsChapterAvailable(out errorSubPart) == false)
					{						
						ShowConfirmationCheck(NO_DLC_ERROR, errorSubPart, false);
						return;
					}

					if (loadConfirmation)
					{
						ShowConfirmationCheck(LOAD_CONFIRMATION);
					}
					else
					{
						GameSave.LoadGameState(SelectedSlot.State);
					}
				}
				else 
				{
					if(SelectedSlot.IsEmpty)
					{
						GameSave.SaveGameState(SelectedSlot.State);
					}
					else
					{
                        ShowConfirmationCheck(OVERWRITE_CONFIRMATION);
                    }
				}
			}
		}

		private void Overwrite()
		{
			GameSave.SaveGameState(SelectedSlot.State);
			HideConfirmationCheck();
		}

		private void LoadState()
		{
			GameSave.LoadGameState(SelectedSlot.State);
			HideConfirmationCheck();
		}

		public void DeleteSelectedSlot()
		{
			// With a gamepad the target is the slot under the scroll view's cursor; with mouse and
			// keyboard it is the selected slot. FinalizeDeletion repeats this choice after the
			// confirmation.
			if((PlayerAgentBase.GamepadInUse && slotsParent.Current.Deleteable) 
				|| (!PlayerAgentBase.GamepadInUse && SelectedSlot.Deleteable))
			{
                ShowConfirmationCheck(DELETE_CONFIRMATION);
            }
		}

		private void FinalizeDeletion()
		{
			bool delete = false;
			if (PlayerAgentBase.GamepadInUse)
			{
				if (slotsParent.Current.Deleteable)
				{
					slotsParent.Current.OnRemoved();
					delete = true;
				}
			}
			else if (SelectedSlot != null && SelectedSlot.Deleteable)
			{
				SelectedSlot.OnRemoved();
				delete = true;
			}

			if (delete)
			{
				// The removed slot may have been the selection, so the first remaining slot
				// becomes selected. A main menu parent also updates its most recent save.
				_selectedSlot = FirstAvailableSlot;
				if (SubParent is MainMenu mainMenu)
				{
					mainMenu.RefreshMostRecentSaveFile();
				}
			}
			HideConfirmationCheck();
		}

		/// <summary>
		/// The optional second key adds a line below the main text. With canConfirm false, as for
		/// the missing-chapter error, the confirm buttons are hidden and the other button reads as
		/// back.
		/// </summary>
		private void ShowConfirmationCheck(string lockit, string lockitAdd = "", bool canConfirm = true)
		{
			confirmationLockit = lockit;
			confirmationLockitSubpart = lockitAdd;
			confirmationParent.SetActive(true);

			if(string.IsNullOrEmpty(confirmationLockitSubpart) == false)
            {
				confirmationText.SetText(GameData.Lang[lockit] + "\n" + GameData.Lang[lockitAdd]);
			}
			else
            {
				confirmationText.SetText(GameData.Lang[lockit]);
			}

			this.canConfirm = canConfirm;

			string noButtonLabel = canConfirm ? "SaveLoad_No" : "button_back";

			confirmButtonNOGamepad.SetText(noButtonLabel);
			confirmButtonNOKBM.SetText(noButtonLabel);

			confirmButtonKBM.SetActive(canConfirm);
			confirmButtonGamepad.SetActive(canConfirm);
			
		}

        public void Confirm()
        {
            // Routes by the key the panel was opened with. Any other key, such as the
            // missing-chapter error, does nothing here.
            if (confirmationLockit == OVERWRITE_CONFIRMATION)
            {
				Overwrite();
			}
			else if(confirmationLockit == DELETE_CONFIRMATION)
            {
				FinalizeDeletion();
            }
			else if(confirmationLockit == LOAD_CONFIRMATION)
            {
                if (SelectedSlot.IsEmpty == false)
                {
                    LoadState();
                }
            }         
        }

        public void HideConfirmationCheck()
		{
			// Clearing the key is what ends the modal state the input overrides check.
			confirmationLockit = string.Empty;	
			confirmationParent.SetActive(false);
        }
        #region Action Overrides
		public override void OnNavigate(CallbackContext context)
		{
			if(string.IsNullOrEmpty(confirmationLockit) == false)
			{
				return;
			}
			base.OnNavigate(context);
		}

		public override bool TryInvokeOnAction(CallbackContext context)
		{
			// With a confirmable panel open, a performed action confirms and other phases are
			// swallowed. In every other case, including an open panel without a confirm button,
			// base handling runs.
			if( canConfirm && string.IsNullOrEmpty(confirmationLockit) == false)
			{
				if (context.performed)
				{
					Confirm();
					return true;
				}

				return false;
			}

			return base.TryInvokeOnAction(context);
		}

		public override bool TryInvokeInput(string type, CallbackContext context)
		{
			if(string.IsNullOrEmpty(confirmationLockit) == false)
			{
				// While the panel is open only a performed cancel is handled, and it closes the
				// panel; every other input is refused.
				if (type == INPT_Cancel && context.performed)
				{
					HideConfirmationCheck();
					return true;
				}

				return false;
			}

			// Outside the panel, this input starts deleting the current slot.
			if (type == INPT_OtherInput1 && context.performed)
			{
				DeleteSelectedSlot();
				return true;
			}

			return base.TryInvokeInput(type, context);
		}
		#endregion
		#endregion
	}
}
