/*
 * Base for items hosted in a HUDScrollView. Each element looks up its HUDControllableElement once
 * and wires that control's select, deselect and outside-select events back to itself and to the
 * parent scroll view. It also forwards activation and marking to the control. ParentScrollView and
 * Controllable stay null until initialization, which is why most members check them first.
 * HUDScrollElementActor adds an assigned Actor, sends clicks and actions to a personnel list
 * subview, and shows highlight through image alpha and outline offset.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using Base;

namespace FieldHospital
{
	public abstract class HUDScrollElement : MonoBehaviour, IAutoPoolable, IHUDControl
	{
		[SerializeField]
		private RectTransform overrideControlPosition;

		[SerializeField]
		private bool dontUseControl;

		public HUDScrollView ParentScrollView { get; private set; }

		public PoolableObject Poolable { get; private set; }

		public RectTransform ControlPos => overrideControlPosition != null ? overrideControlPosition : base.transform as RectTransform;

		public bool DontUseControl => dontUseControl;

		public HUDControllableElement Controllable { get; private set; }

		public Selectable Selectable
		{
			get
			{
				if (!(Controllable != null))
				{
					return null;
				}
				return Controllable.Selectable;
			}
		}

		public HUDButton Button => Controllable as HUDButton;

		public float ControlScale => 1f;

		/// <summary>
		/// Guards the one-time control lookup and outside-select hookup, so re-initializing a
		/// pooled element only rebinds the parent view and the select handlers.
		/// </summary>
		private bool everInitialized;

		protected bool deleteable;

		public bool Deleteable => deleteable;

		public virtual void Initialize(HUDScrollView parentView)
		{
			ParentScrollView = parentView;
			InitializeHUDParent(parentView.ParentView);
		}

		/// <summary>
		/// Does not touch ParentScrollView, so an element set up only through this call skips every
		/// scroll-view callback.
		/// </summary>
		public void InitializeHUDParent(HUDView parentView)
		{
			if (!everInitialized)
			{
				everInitialized = true;
				Controllable = GetComponent<HUDControllableElement>();
				if ((bool)Controllable)
				{
					Controllable.Initialize();
					Controllable.SetOnOutsideSelect(OnOutsideSelection);
				}
                else
				{
					Debug.LogError(base.name + " has no Controllable element attached to it! It will not work properly with gameoad.", base.gameObject);
				}
			}

            if ((bool)(Controllable))
            {
                Controllable.SetParent(parentView);
                // Removing before adding leaves exactly one subscription per handler, however
                // often this runs.
                Controllable.onSelect -= OnControllableSelect;
                Controllable.onDeselect -= OnControllableDeselect;
                Controllable.onSelect += OnControllableSelect;
                Controllable.onDeselect += OnControllableDeselect;
            }
		}

		/// <summary>
		/// Unhooks the handlers so the control no longer calls into this destroyed element.
		/// </summary>
		private void OnDestroy()
		{
			if ((bool)Controllable)
			{
				Controllable.onSelect -= OnControllableSelect;
				Controllable.onDeselect -= OnControllableDeselect;
			}
		}

		public virtual void Activate()
		{
			if ((bool)Controllable)
			{
				Controllable.Activate();
			}
		}

		public virtual void Deactivate()
		{
			if ((bool)Controllable)
			{
				Controllable.Deactivate();
			}
		}

		public bool IsMarkable
		{
			get
			{
				// False when the control is not a HUDButton, and setting the value is then
				// ignored.
				return Button && Button.Markable;
			}
			set
			{
				if ((bool)Button)
				{
					Button.Markable = value;
				}
			}
		}

		public bool IsMarked
		{
			get
			{
				return Button && Button.IsMarked;
			}
			set
			{
				if ((bool)Button)
				{
					Button.IsMarked = value;
				}
			}
		}

		/// <summary>
		/// The subclass hook runs first, then the parent scroll view gets to relayout.
		/// </summary>
		private void OnControllableSelect(bool withMouse)
		{
			OnSelect(withMouse);
			if (ParentScrollView)
			{
				ParentScrollView.AfterElementSelected();
			}
		}

		private void OnControllableDeselect()
		{
			Deselect();
			if ((bool)ParentScrollView)
			{
				ParentScrollView.AfterElementDeselected();
			}
		}

		public virtual void OnSelect(bool withMouse)
		{
		}

		public abstract void Deselect();

		private void OnOutsideSelection()
		{
			if ((bool)ParentScrollView)
			{
				ParentScrollView.OnOutsideSelection(this);
			}
		}

		public void AssignPoolable(PoolableObject poolable)
		{
			Poolable = poolable;
		}

		public abstract void OnAction(string id);

		public virtual void OnClick()
		{
		}

		public virtual void OnRemoved()
		{
		}
	}
	/// <summary>
	/// Element bound to an Actor. Initialize sets the outline offsets, and AssignActor makes the
	/// pooled button interactable and clears the highlight.
	/// </summary>
	public abstract class HUDScrollElementActor : HUDScrollElement
	{
		[SerializeField]
		private Image elementImage;

		[SerializeField]
		private Outline outline;

		private Vector2 _downlight;

		private Vector2 _highlight;

		public override void Initialize(HUDScrollView parentView)
		{
			base.Initialize(parentView);
			_downlight = new Vector2(0f, 0f);
			_highlight = new Vector2(2f, 2f);
		}

		public Actor Actor { get; private set; }

		public ActorHuman Human => Actor as ActorHuman;

        public void AssignActor(Actor actor)
        {
            Actor = actor;
            OnActorAssigned();
        }

        protected virtual void OnActorAssigned()
        {
            // Reads from Poolable, so AssignPoolable must run before AssignActor.
            UnityEngine.UI.Button button = Poolable.GetComponent<UnityEngine.UI.Button>();
            if (button)
            {
                button.interactable = true;
            }
            ToggleHighlight(isHighlighted: false);
        }

        public override void OnClick()
        {
            base.OnClick();
            // Only a HUDPersonelListSubView parent reacts to the click; in any other view nothing
            // further happens.
            HUDPersonelListSubView hUDPersonelListSubView = ParentScrollView.ParentView as HUDPersonelListSubView;
            if ((bool)hUDPersonelListSubView)
            {
                hUDPersonelListSubView.OnPersonelClick(this);
            }
        }

        public override void Deselect()
        {
            if ((bool)ParentScrollView && (bool)ParentScrollView.ParentView)
            {
                ParentScrollView.ParentView.TryHideHelper(this);
            }
        }

        /// <summary>
        /// Every action id is handled as a click.
        /// </summary>
        public override void OnAction(string id)
        {
            OnClick();
        }

        /// <summary>
        /// Highlighted means alpha 0.9 and outline offset (2, 2); otherwise the image is fully
        /// transparent and the offset is zero. Without an image nothing changes, not even the
        /// outline.
        /// </summary>
        public virtual void ToggleHighlight(bool isHighlighted)
        {
            if (!(elementImage == null))
            {
                Color color = elementImage.color;
                color.a = (isHighlighted ? 0.9f : 0f);
                if ((bool)outline)
                {
                    outline.effectDistance = (isHighlighted ? _highlight : _downlight);
                }
                elementImage.color = color;
            }
        }
    }
}
