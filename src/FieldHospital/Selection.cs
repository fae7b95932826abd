/*
 * Handles hover, selection and outline feedback for a selectable object and its radial
 * SubSelections. State moves from None to Hover to Selected, and Deselect returns it to None from
 * either. Each change plays FMOD and scene sounds, fires the inspector UnityEvents and notifies
 * the ISelectable found on the same object. Outline visibility is tracked apart from the requested
 * state: ForceOutline pins the outline on, and RemoveForcedOutline restores whatever was last
 * requested. BlockOutline suppresses only requests that turn the outline on.
 */
using Base;
using EPOOutline;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace FieldHospital
{
	public class Selection : MonoBehaviour
	{
		private const string hoverEvent = "event:/UI/Buildings/BuildingsOptions_Overlap";

		private const string selectionEvent = "event:/UI/Buildings/BuildingsOptions_Click";

		private const string dehoverEvent = "event:/UI/Buildings/BuildingsOptions_EndOverlap";

		[SerializeField]
		private string selectionSoundOverride;

		[SerializeField]
		private string deselectionSoundOverride;

		[SerializeField]
		private UnityEvent OnSelection;

		[SerializeField]
		private UnityEvent OnDeselection;

		[SerializeField]
		private UnityEvent OnHover;

		[SerializeField]
		private UnityEvent OnDehover;

		private bool _outlineBlocked;

		private Selection.SelectionState _state;

		private ISelectable _selectable;

		private string _selectionSoundName;

		private string _deselectionSoundName;

		private Outlinable[] _outlinables;

		/// <summary>
		/// Last state asked for through ToggleOutline, recorded even while forced so that
		/// RemoveForcedOutline can restore it.
		/// </summary>
		private bool _outlineToggled;

		private bool _outlineForced;

		private Color _defaultOutlineColor;

		private SubSelection[] _subSelections;

		/// <summary>
		/// Array index of the SubSelection nearest the pointer, or -1 when none is picked; Select
		/// falls back to it.
		/// </summary>
		private int _lastHoveredOver;

		public bool BlockOutline
		{
			get
			{
				return _outlineBlocked;
			}
			set
			{
				_outlineBlocked = value;
				// Blocking also hides an outline that is already showing; unblocking does not show
				// it again.
				if (value)
				{
					ToggleOutline(false);
				}
			}
		}

		public bool IsHovered => _state == Selection.SelectionState.Hover;

		public bool IsSelected => _state == Selection.SelectionState.Selected;

		private bool AllowSubselections => _selectable != null && _selectable.AllowSubselection;

		private void Awake()
		{
			_selectable = GetComponent<ISelectable>();
			_subSelections = GetComponentsInChildren<SubSelection>();
			for (int i = 0; i < _subSelections.Length; i++)
			{
				_subSelections[i].Initialize(_selectable as IIconTarget);
			}
			// Without an override, only buildings get selection sounds; for other objects the
			// names stay null and no scene sound plays.
			if (string.IsNullOrEmpty(selectionSoundOverride))
			{
				Actor component = GetComponent<Actor>();
				if (component && component is ActorBuilding)
				{
					_selectionSoundName = "UI_BuildingSelection";
					_deselectionSoundName = "UI_BuildingDeselection";
				}
			}
			else
			{
				_selectionSoundName = selectionSoundOverride;
				_deselectionSoundName = deselectionSoundOverride;
			}
			InitializeOutline();
		}

		/// <summary>
		/// Keeps only Outlinables whose nearest Selection is this one, so a nested Selection keeps
		/// its own outlines. The default colour comes from the first enabled parameter set of the
		/// first Outlinable, and stays white if none is enabled.
		/// </summary>
		private void InitializeOutline()
		{
			_defaultOutlineColor = Color.white;
			List<Outlinable> list = new List<Outlinable>(GetComponentsInChildren<Outlinable>(true));
			for (int i = list.Count - 1; i >= 0; i--)
			{
				if (list[i].GetComponentInSelfOrParent<Selection>() != this)
				{
					list.RemoveAt(i);
				}
			}
			_outlinables = list.ToArray();
			if (_outlinables.Length == 0)
			{
				return;
			}
			Outlinable outlinable = _outlinables[0];
			if (outlinable.OutlineParameters.Enabled)
			{
				_defaultOutlineColor = outlinable.OutlineParameters.Color;
			}
			else if (outlinable.FrontParameters.Enabled)
			{
				_defaultOutlineColor = outlinable.FrontParameters.Color;
			}
			else if (outlinable.BackParameters.Enabled)
			{
				_defaultOutlineColor = outlinable.BackParameters.Color;
			}
		}

		public void Hover()
		{
			// The outline is shown even when the object is already selected, but the hover state,
			// sound and callbacks happen only when coming from None.
			ToggleOutline(true);
			if (_state != Selection.SelectionState.None)
			{
				return;
			}
			_state = Selection.SelectionState.Hover;
			FMODUnity.RuntimeManager.PlayOneShot("event:/UI/Buildings/BuildingsOptions_Overlap", default(Vector3));
			int enabledCount = 0;
			for (int i = 0; i < _subSelections.Length; i++)
			{
				if (_subSelections[i].enabled)
				{
					enabledCount++;
				}
			}
			for (int j = 0; j < _subSelections.Length; j++)
			{
				float angle = 0f;
				// Spreads the icons over an arc. With 4 enabled: 160 + 45·(j+1) gives 205, 250,
				// 295, 340. With 3: 90 + 90·(j+1) gives 180, 270, 360. Otherwise the full circle
				// is split evenly, so 2 gives 180 and 360.
				if (enabledCount == 4)
				{
					angle = 160f + 180f / (float)enabledCount * (float)(j + 1);
				}
				else if (enabledCount == 3)
				{
					angle = 90f + 270f / (float)enabledCount * (float)(j + 1);
				}
				else
				{
					angle = 360f / (float)enabledCount * (float)(j + 1);
				}
				_subSelections[j].SetAngle(angle);
			}
			if (OnHover != null)
			{
				OnHover.Invoke();
			}
			if (_selectable != null)
			{
				_selectable.OnHover();
			}
			UpdateHover();
		}

		public void UpdateHover()
		{
			if (_subSelections.Length == 0)
			{
				return;
			}
			_lastHoveredOver = -1;
			// With a gamepad the index stays -1, so no subselection is highlighted by pointer
			// distance.
			if (!PlayerAgentBase.GamepadInUse)
			{
				float scaleFactor = HUDIcons.ScaleFactor;
				float closestDistance = float.MaxValue;
				for (int i = 0; i < _subSelections.Length; i++)
				{
					float distanceToPointer = HUDViewBase.GetDistanceToPointer(_subSelections[i].IconPosition.position + _subSelections[i].IconOffset, scaleFactor, true);
					// Disabled subselections still have their distance measured, but they can
					// never be chosen.
					if (_subSelections[i].enabled && distanceToPointer < closestDistance)
					{
						closestDistance = distanceToPointer;
						_lastHoveredOver = i;
					}
				}
			}
			if (AllowSubselections)
			{
				for (int j = 0; j < _subSelections.Length; j++)
				{
					_subSelections[j].OnHover(j == _lastHoveredOver);
				}
			}
		}

		public void Dehover()
		{
			ToggleOutline(false);
			if (_state != Selection.SelectionState.Hover)
			{
				return;
			}
			_state = Selection.SelectionState.None;
			FMODUnity.RuntimeManager.PlayOneShot("event:/UI/Buildings/BuildingsOptions_EndOverlap", default(Vector3));
			if (OnDehover != null)
			{
				OnDehover.Invoke();
			}
			if (_selectable != null)
			{
				_selectable.OnDehover();
			}
			if (AllowSubselections)
			{
				for (int i = 0; i < _subSelections.Length; i++)
				{
					_subSelections[i].OnDehover();
				}
			}
		}

		/// <summary>
		/// Returns false without doing anything if already selected. Otherwise it returns whether
		/// the ISelectable itself was selected, which an active subselection can turn off through
		/// SelectSelectable.
		/// </summary>
		public bool Select(int activeSubselection = -1, int subselectionRawIndex = -1)
		{
			if (_state == Selection.SelectionState.Selected)
			{
				return false;
			}
			bool selectSelectable = true;
			// When the caller passes no index, the subselection last hovered by the pointer
			// supplies its InputIndex.
			if (_subSelections.Length != 0 && activeSubselection == -1 && _lastHoveredOver > -1)
			{
				activeSubselection = _subSelections[_lastHoveredOver].InputIndex;
			}
			if (activeSubselection >= 0 && AllowSubselections)
			{
				for (int j = 0; j < _subSelections.Length; j++)
				{
					// A raw index, when given, matches on UiIndex instead of InputIndex. Every
					// subselection that does not match is set inactive.
					bool isActive = subselectionRawIndex == -1 ? _subSelections[j].InputIndex == activeSubselection : _subSelections[j].UiIndex == subselectionRawIndex;
					_subSelections[j].Active = isActive;
					if (isActive)
					{
						selectSelectable = _subSelections[j].SelectSelectable;
					}
				}
			}
			_state = Selection.SelectionState.Selected;
			FMODUnity.RuntimeManager.PlayOneShot("event:/UI/Buildings/BuildingsOptions_Click", default(Vector3));
			if (!string.IsNullOrEmpty(_selectionSoundName))
			{
				SceneAudioManager.Play2DSound(_selectionSoundName);
			}
			if (OnSelection != null)
			{
				OnSelection.Invoke();
			}
			if (selectSelectable && _selectable != null)
			{
				_selectable.OnSelect();
			}
			for (int i = 0; i < _subSelections.Length; i++)
			{
				if (_subSelections[i].Active)
				{
					_subSelections[i].OnSelect();
				}
			}
			return selectSelectable;
		}

		public void Deselect()
		{
			ToggleOutline(false);
			// The outline is hidden even when already deselected; everything below runs only if
			// the state was Hover or Selected.
			if (_state == Selection.SelectionState.None)
			{
				return;
			}
			_state = Selection.SelectionState.None;
			if (!string.IsNullOrEmpty(_deselectionSoundName))
			{
				SceneAudioManager.Play2DSound(_deselectionSoundName);
			}
			if (OnDeselection != null)
			{
				OnDeselection.Invoke();
			}
			if (_selectable != null)
			{
				_selectable.OnDeselect();
			}
			if (AllowSubselections)
			{
				for (int i = 0; i < _subSelections.Length; i++)
				{
					_subSelections[i].OnDeselect();
				}
			}
		}

		/// <summary>
		/// Returns the UiIndex of the first active subselection, or 0 when none is active.
		/// </summary>
		public int GetActiveSubselection()
		{
			for (int i = 0; i < _subSelections.Length; i++)
			{
				if (_subSelections[i].Active)
				{
					return _subSelections[i].UiIndex;
				}
			}
			return 0;
		}

		public bool IsSubselectionAvailable(int index)
		{
			if (!AllowSubselections)
			{
				return false;
			}
			// Indices outside the array are reported as available; only in-range ones check
			// enabled.
			if (index < 0 || index >= _subSelections.Length)
			{
				return true;
			}
			return _subSelections[index].enabled;
		}

		public void ToggleSubselection(int index, bool state)
		{
			// Out-of-range indices are clamped to the nearest end; for example, index 7 with three
			// subselections toggles index 2.
			_subSelections[Mathf.Clamp(index, 0, _subSelections.Length - 1)].enabled = state;
		}

		public void ToggleOutline(bool state)
		{
			// Only requests to turn the outline on are blocked; turning it off always goes
			// through.
			if (BlockOutline && state)
			{
				return;
			}
			ToggleOutline(state, _defaultOutlineColor);
		}

		public void ToggleOutline(bool state, Color color)
		{
			_outlineToggled = state;
			// While forced, the requested state is only recorded and the visible outline is left
			// as it is.
			if (_outlineForced)
			{
				return;
			}
			FinalizeToggleOutline(state, color);
		}

		private void FinalizeToggleOutline(bool state, Color color)
		{
			if (_outlinables == null)
			{
				return;
			}
			// The colour is changed only when showing, so hiding keeps the last colour on the
			// Outlinables.
			if (state)
			{
				ChangeOutlineColor(color);
			}
			for (int i = 0; i < _outlinables.Length; i++)
			{
				if (_outlinables[i] != null)
				{
					_outlinables[i].enabled = state;
				}
			}
		}

		private void ChangeOutlineColor(Color color)
		{
			for (int i = 0; i < _outlinables.Length; i++)
			{
				Outlinable outlinable = _outlinables[i];
				// Only parameter sets that are already enabled are recoloured, so disabled front
				// or back passes stay as they are.
				if (outlinable.OutlineParameters.Enabled)
				{
					outlinable.OutlineParameters.Color = color;
				}
				if (outlinable.FrontParameters.Enabled)
				{
					outlinable.FrontParameters.Color = color;
				}
				if (outlinable.BackParameters.Enabled)
				{
					outlinable.BackParameters.Color = color;
				}
			}
		}

		public void ForceOutline(Color color)
		{
			_outlineForced = true;
			// Skips the BlockOutline check and the recording of _outlineToggled, so the forced
			// outline shows even while blocked.
			FinalizeToggleOutline(true, color);
		}

		public void RemoveForcedOutline()
		{
			_outlineForced = false;
			// Reapplies the last requested state with the default colour, subject to BlockOutline.
			ToggleOutline(_outlineToggled);
		}

		private enum SelectionState
		{
			None,
			Hover,
			Selected
		}
	}
}
