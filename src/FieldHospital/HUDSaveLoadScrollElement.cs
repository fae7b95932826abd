/*
 * One row of the save/load list, bound to a save state by name. SetContents stores the file name
 * without extension, shows the slot as empty and starts Refresh. The fetch waits for an idle
 * serializer and reads file info into the date line and emptiness. It then waits again and loads
 * the save to show chapter and time. Clicks route back to the enclosing HUDSaveLoad, and the last
 * fetched values are kept so a language change can redraw the texts.
 */
using System;
using TMPro;
using System.Collections;
using UnityEngine;
using Base;

namespace FieldHospital
{
	public class HUDSaveLoadScrollElement : HUDScrollElement
	{
		[SerializeField]
		private TMP_Text saveInfo;
		[SerializeField]
		private TMP_Text saveFileInfo;

		private HUDSaveLoad saveLoad;
		/// <summary>
		/// Found on first use from the parent hierarchy and then cached.
		/// </summary>
		private HUDSaveLoad SaveLoad
		{
			get
			{
				if (saveLoad == null)
				{
					saveLoad = GetComponentInParent<HUDSaveLoad>();
				}

				return saveLoad;
			}
		}

		public string State { get; private set; }
		public bool IsEmpty { get; private set; }
		private bool _isDLC;
		private bool _isLoadState;

		private GameSave.SaveFileInfo _lastFileInfo;
		private string _lastChapterName;
		private int _lastChapterTime;
		protected virtual void OnEnable()
		{
			Base.Events.Generic.OnControllerStateChange += ChangeSlotMarkable;
		}

		protected virtual void OnDisable()
		{
			Base.Events.Generic.OnControllerStateChange -= ChangeSlotMarkable;
		}

		public override void Initialize(HUDScrollView parentView)
		{
			base.Initialize(parentView);
			IsMarkable = !PlayerAgentBase.GamepadInUse;

			// Removing before adding keeps a single subscription when Initialize runs more than
			// once.
			Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;
			Base.Events.Generic.OnLanguageChanged += OnLanguageChanged;
		}

		private void OnDestroy()
		{
			Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;
		}

		public void SetContents(string name, bool isLoadState)
		{
			// An Autosave slot starts hidden; FillFileInfo shows it again once its file is found.
			if (name == "Autosave")
			{
				gameObject.SetActive(false);
			}

			State = System.IO.Path.GetFileNameWithoutExtension(name);
			SetIsLoadState(isLoadState);

			IsEmpty = true;

			saveInfo.text = GameData.Lang["SaveLoad_EmptyState"];
			saveFileInfo.SetText("");

			Refresh();
		}

		public void Refresh()
		{
			// Started on GameSave.CoroutineDummy rather than this object, since Unity won't start
			// a coroutine on an inactive object such as a hidden slot.
			GameSave.CoroutineDummy.StartCoroutine(FetchContents());
		}

		public void SetIsLoadState(bool state)
		{
			_isLoadState = state;
		}

		private IEnumerator FetchContents()
		{
			yield return null;

			while (GameSave.SerializerBusy)
			{
				yield return null;
			}

			GameSave.GetSaveInfo(State, FillFileInfo);

			while (GameSave.SerializerBusy)
			{
				yield return null;
			}

			GameSave.Load(State, FillSaveInfo);
		}

		private void FillFileInfo(GameSave.SaveFileInfo info)
		{
			_lastFileInfo = info;

			// A missing file keeps the empty texts and can't be deleted.
			if (info.exists == false)
			{
				saveInfo.text = GameData.Lang["SaveLoad_EmptyState"];
				saveFileInfo.SetText("");
				deleteable = false;
				return;
			}

			gameObject.SetActive(true);

			deleteable = State != "Autosave";
			IsEmpty = false;

			if (info.saveDate == default)
			{
				// Without a save date, the label is the slot number taken from the file name with
				// GameSave.SaveStateFileName removed, so that name followed by 3 shows slot 3.
				int id = int.Parse(System.IO.Path.GetFileNameWithoutExtension(info.name).Replace(GameSave.SaveStateFileName, ""));
				saveInfo.SetText(
					string.Format("{0} {1}", GameData.Lang["SaveLoad_Slot"], id)
				);

				saveFileInfo.SetText("");
			}
			else
			{
				var date = info.saveDate.ToLocalTime();

				int day = date.Date.Day;
				int month = date.Date.Month;
				int year = date.Date.Year;

				int hour = date.Hour;
				int minute = date.Minute;

				// Month and minute are padded to two digits, day and hour are not. For 5 March at
				// 9:07, %d and %m become 5 and 03, while %h and %m become 9 and 07. %m means month
				// in the date format and minute in the time format.
				string monthMod = month < 10 ? string.Format("0{0}", month) : month.ToString();
				string minuteMod = minute < 10 ? string.Format("0{0}", minute) : minute.ToString();

				string dateFormat = GameData.Lang["date_format"];
				string timeFormat = GameData.Lang["time_format"];

				dateFormat = dateFormat.Replace("%d", day.ToString());
				dateFormat = dateFormat.Replace("%m", monthMod);
				dateFormat = dateFormat.Replace("%y", year.ToString());

				timeFormat = timeFormat.Replace("%h", hour.ToString());
				timeFormat = timeFormat.Replace("%m", minuteMod);

				saveFileInfo.SetText(dateFormat + " | " + timeFormat);
			}
		}

		private void FillSaveInfo(string rawData)
		{
			string header = GameSave.GetSaveHeader(rawData);

			if (string.IsNullOrEmpty(header))
			{
				saveInfo.SetText(GameData.Lang["SaveLoad_EmptyState"]);
				return;
			}

			string[] data = header.Split('#');
			// The header must be a chapter key and a time joined by one '#'; any other shape
			// leaves the text as it was.
			if (data.Length != 2)
			{
				return;
			}

			_lastChapterName = data[0];
			if (_lastChapterName == "Little Curie Scenario")
			{
				_isDLC = true;
			}
			// A time that fails to parse becomes 0.
			int.TryParse(data[1], out _lastChapterTime);

			FillTextInfo(GameData.Lang[_lastChapterName], _lastChapterTime);
		}

		private void FillTextInfo(string chapterName, int rawChapterTime)
		{
			var newTime = rawChapterTime.FillTimestampIntoBuilder(RealTimeUtility.StampBuilderType.timestamp).ToString();
			string text = chapterName + " - " + newTime;
			saveInfo.SetText(text);
		}

		private void OnLanguageChanged()
		{
			FillFileInfo(_lastFileInfo);
			if (_lastFileInfo.exists)
			{
				FillTextInfo(GameData.Lang[_lastChapterName], _lastChapterTime);
			}
		}

		public override void OnAction(String id)
		{
			SetAsSelectedSlot();
		}

		public override void OnClick()
		{
			base.OnClick();

			// Ignored while a save or load is pending, and on an empty slot in load mode.
			if (GameSave.LoadPending || GameSave.SavePending)
			{
				return;
			}

			if (_isLoadState && IsEmpty == true)
			{
				return;
			}

			SaveLoad.LoadSaveSelectedSlot();
		}

		public bool IsChapterAvailable(out string errorSubPart)
		{
			// The chapter name is always returned for the error text; only a DLC save needs its
			// chapter unlocked.
			errorSubPart = _lastChapterName;

			if (_isDLC)
			{
				return MainMenu.IsChapterUnlocked(_lastChapterName);
			}

			return true;
		}

		public void SetAsSelectedSlot()
		{
			SaveLoad.SelectedSlot = this;
			// With a gamepad, selecting also clicks, so one press acts on the slot.
			if (PlayerAgentBase.GamepadInUse)
			{
				OnClick();
			}
		}

		public override void Deselect()
		{
		}

		private void ChangeSlotMarkable()
		{
			IsMarkable = !PlayerAgentBase.GamepadInUse;
		}

		public override void OnRemoved()
		{
			base.OnRemoved();
			DeleteSlot();
		}

		public void DeleteSlot()
		{
			GameSave.Delete(State);
			ParentScrollView.RemoveElement(this, true, true);
		}
	}
}
