/*
 * Turns pointer input into hover and selection on the player's Selection. Input callbacks only
 * store the mouse position or queue a click. Tick handles those queued clicks and then casts a ray
 * through the cursor to choose the best ISelectable to hover. With a gamepad, the ray goes through
 * the screen center instead of the mouse. The static block flags and delay are shared by every
 * instance. Initialize resets them and registers this object for the Cursor actions.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Base;

namespace FieldHospital
{
	/// <summary>
	/// Контроллер игрока, обрабатывающий курсор и выделение объектов.
	/// Задействован в режиме игрока, и разумеется на всех режимах тоже.
	/// </summary>
	public class PlayerCursorController : PlayerController<PlayerHuman>, PlayerInput.ICursorActions
	{
		public PlayerCursorController(PlayerHuman player) : base(player)
		{
		}

		/// <summary>
		/// Блокирует выделение.
		/// </summary>
		public static bool HUDBlockSelection = false;
		/// <summary>
		/// Принудительная блокировка выделения.
		/// </summary>
		public static bool ForcedBlockSelection = false;


		/// <summary>
		/// Texted currsor position. Used if gamepad is in use.
		/// </summary>
		private Vector2 Cursor
		{
			get
			{
				// Gamepad mode uses the screen center, truncated to whole pixels: a 1920x1080
				// screen gives (960, 540).
				if(Base.PlayerAgentBase.GamepadInUse == true)
				{
					const float scale = 0.5f;
                    return new Vector2((int)(Screen.width * scale), (int)(Screen.height * scale));
				}
				else
					return this.cursorPos;
			}
		}
		private Vector2 cursorPos;
		/// <summary>
		/// Fixed buffer for RaycastNonAlloc, so only up to 100 hits per ray are seen. They come
		/// back unsorted, so ProcessSelection compares distances itself.
		/// </summary>
		private RaycastHit[] hits = new RaycastHit[100];
		private Vector3 terrainPoint = Vector3.zero;

		/// <summary>
		/// Is cursor selection blocked right now.
		/// </summary>
		private bool SelectionBlocked 
		{
			get
			{
				return HUDBlockSelection || ForcedBlockSelection;
			}
		}

		/// <summary>
		/// Is currosr not in use as a selector right now.
		/// </summary>
		private bool CursorBlocked
		{
			get
			{
				// The UI-overlap test applies only to the mouse, since the gamepad ray always
				// starts at the screen center.
				return SelectionBlocked || (PlayerAgentBase.GamepadInUse == false && IsPointerOverGameObject == true);
			}
		}
		//---------------------------------------

		private static float _selectionDelay = -1.0f;
		/// <summary>
		/// These flags are set by input callbacks and cleared in Tick, so a click is acted on there
		/// rather than inside the input callback.
		/// </summary>
		private bool _selectionQueuedMouse = false;
		private bool _selectionQueuedGamepad = false;
		private int _selectionQueuedGamepadID = 0;

		//---------------------------------------

		public static bool IsPointerOverGameObject
		{
			get
			{
				EventSystem _eventSystem = EventSystem.current;
				if (_eventSystem && _eventSystem.IsPointerOverGameObject())
					return true;
				else
					return false;
			}
		}

		public override void Initialize()
		{
			// -1 means no delay is pending; Tick only counts down while the value is zero or more.
			_selectionDelay = -1.0f;
			PlayerCursorController.HUDBlockSelection = false;
			PlayerCursorController.ForcedBlockSelection = false;
			PlayerAgent.Input.Cursor.SetCallbacks(this);
		}

		public override void Dispose()
		{
		}

		public override void OnEnable()
		{
		}

		public override void OnDisable()
		{
		}

		public void Tick()
		{
			// Unscaled time keeps the countdown running while the game time scale is zero.
			if(_selectionDelay >= 0.0f)
				_selectionDelay -= Time.unscaledDeltaTime;

			// Queued clicks act on the hover found by the previous Tick, because ProcessSelection
			// runs after them.
			if(_selectionQueuedMouse == true)
			{
				_selectionQueuedMouse = false;
				PreprocessSelectionMouse();
			}

			if(_selectionQueuedGamepad == true)
			{
				_selectionQueuedGamepad = false;
				PreprocessSelectionGamepad(_selectionQueuedGamepadID);
			}

			if(SelectionBlocked == true)
				return;

			ProcessSelection();
		}

		/// <summary>
		/// Only the gamepad path checks this delay, so it drops gamepad presses for the given
		/// number of seconds.
		/// </summary>
		public static void DelaySelection(float delay = 0.15f)
		{
			_selectionDelay = delay;
		}

		private void PreprocessSelectionMouse()
		{
			if(SelectionBlocked == true)
				return;

            // A click on empty space clears the selection unless the pointer is over UI. A click
            // with a hovered object selects it, or clears the selection if the pointer is over UI.
            // With no EventSystem, both null-conditional tests are false, so empty clicks keep the
            // selection and hovered clicks select.
            if(this.Player.Selection.GetHover() == null)
			{
				if(EventSystem.current?.IsPointerOverGameObject() == false)
					this.Player.Selection.ClearSelection();
			}
			else
			{
				if(EventSystem.current?.IsPointerOverGameObject() == true)
					this.Player.Selection.ClearSelection();
				else
					this.Player.Selection.SelectHovered();
			}
		}

		private void PreprocessSelectionGamepad(int subselectionIndex)
		{
			if(SelectionBlocked == true)
				return;

			if(_selectionDelay > 0.0f)
				return;

			if(this.Player.Selection.GetHover() == null)
			{
				this.Player.Selection.ClearSelection();
			}
			else
			{
				// Only button 0 selects; other buttons do nothing over a hovered object, while any
				// button with no hover clears.
				if(subselectionIndex == 0)
					this.Player.Selection.SelectHovered(subselectionIndex);
			}
		}

		private void ProcessSelection()
		{
			if(CursorBlocked == true)
			{
				this.Player.Selection.ResetHover();
				return;
			}
			int _foundCount = Physics.RaycastNonAlloc(Base.RTSCamera.GameCamera.ScreenPointToRay(this.Cursor), hits, Mathf.Infinity);
			ISelectable _bestSelectable = null;
			float _bestDistance = 0.0F;
			for(int i = 0; i < _foundCount; i++)
			{
				if(hits[i].collider is TerrainCollider)
				{
					terrainPoint = hits[i].point;

					// Raised for every terrain hit in the buffer, not just the nearest one.
					Events.Player.Selection.OnTerrainHover.Invoke(terrainPoint);
				}

				ISelectable _selectable;
				if(Base.ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.GetMatch(hits[i].collider, out _selectable) == true)
				{
					if(Base.PlayerAgentBase.GamepadInUse == true)
					{
						if(_selectable.AllowGamepadHover == false)
							continue;
					}

					// A candidate with lower priority than the current best is skipped, so
					// distance only decides between equal or higher priorities.
					if(_bestSelectable != null)
					{
						if(_bestSelectable.SelectionPriority > _selectable.SelectionPriority)
							continue;
					}
					
					if(_bestSelectable == null)
					{
						// The first candidate is rejected if it is a human held inside another
						// actor.
						ActorHuman _actorHuman = _selectable as ActorHuman;
						if(_actorHuman != null && _actorHuman.ActorContaining != null)
							continue;
						else
						{
							_bestSelectable = _selectable;
							_bestDistance = hits[i].distance;
						}
					}
					else
					{
						// Example: the best has priority 2 at 10 units. A priority-2 hit at 5
						// units replaces it by distance, and a priority-3 hit at 20 units replaces
						// it by priority.
						bool _priorScore = _selectable.SelectionPriority > _bestSelectable.SelectionPriority;
						bool _depthScore = hits[i].distance < _bestDistance;

						if(_priorScore || _depthScore)
						{
							_bestDistance = hits[i].distance;
							_bestSelectable = _selectable;
						}
					}
				}
			}

			if(_bestSelectable != null)
			{
				this.Player.Selection.SetHover(_bestSelectable);
			}
			else
			{
				this.Player.Selection.ResetHover();
			}
		}

		public void OnMousePos(InputAction.CallbackContext context)
		{
			this.cursorPos = context.ReadValue<Vector2>();
		}

		public void OnGamepadSelect(int subselectionIndex)
		{
			// Gamepad presses are ignored while something is already selected.
			if(this.Player.Selection.GetSelected() != null)
				return;

			_selectionQueuedGamepad = true;
			_selectionQueuedGamepadID = subselectionIndex;
		}

		public void OnMouseSelect(InputAction.CallbackContext context)
		{
			// Only the performed phase queues a click, so the started and canceled callbacks of
			// the same press do nothing.
			if(!context.performed)
				return;
			
			_selectionQueuedMouse = true;
		}

		public void OnGamepadSelect_0(InputAction.CallbackContext context)
		{
			if(!context.performed)
				return;

			this.OnGamepadSelect(0);
		}

		public void OnGamepadSelect_1(InputAction.CallbackContext context)
		{
			if(!context.performed)
				return;

			this.OnGamepadSelect(1);
		}

		public void OnGamepadSelect_2(InputAction.CallbackContext context)
		{
			if(!context.performed)
				return;

			this.OnGamepadSelect(2);
		}

		public void OnGamepadSelect_3(InputAction.CallbackContext context)
		{
			if(!context.performed)
				return;

			this.OnGamepadSelect(3);
		}
	}
}
