/*
 * Tracks one hovered and one selected ISelectable for the player, calling their Selection hooks
 * and raising hover and selection events. A camera custom-state change clears both. When the UI is
 * deactivated a flag is set, and the next Tick consumes it: if no HUD view is current and the
 * selection is an Actor, it is cleared, so that clearing happens one tick later. Event handlers
 * are attached in the constructor and detached in the finalizer.
 */
namespace FieldHospital
{
    public class PlayerSelection
    {
        ISelectable hover;
        ISelectable selected;
        PlayerAgent player;

        /// <summary>
        /// Set by OnUIDeactivation and cleared by the next Tick, which does the deferred check.
        /// </summary>
        bool recentlyCanceled;

        public PlayerSelection(PlayerAgent player)
        {
            this.player = player;

            Events.UI.Other.OnUIDeactivated += OnUIDeactivation;
            Base.Events.Generic.Camera.OnCameraCustomStateChange += OnCameraCustomStateChange;
        }

        ~PlayerSelection()
        {
            Events.UI.Other.OnUIDeactivated -= OnUIDeactivation;
            Base.Events.Generic.Camera.OnCameraCustomStateChange -= OnCameraCustomStateChange;
        }
        private void OnCameraCustomStateChange(string state)
        {
            ResetHover();
            ClearSelection();
        }

        public void Tick()
        {
            if (!recentlyCanceled)
            {
                return;
            }
            recentlyCanceled = false;

            // Only Actor selections are cleared, and only when no HUD view has become current by
            // this tick.
            if (HUDView.Current == null)
            {
                if (selected is Actor)
                {
                    ClearSelection();
                }
            }
        }

        private void OnUIDeactivation()
        {
            // While the tutorial blocks deactivation the flag is not set, so the selection
            // survives the UI closing.
            if (TutorialManager.BlockDeactivation)
                return;
            recentlyCanceled = true;
        }

        public void SetHover(ISelectable selectable)
        {
            // A selection that forbids override also freezes hover changes.
            if(selected != null && !selected.AllowSelectionOverride)
            {
                return;
            }

            // Hovering the same object again only refreshes it through UpdateHover and raises no
            // new hover event.
            if (hover == selectable)
            {
                selectable.Selection.UpdateHover();
                return;
            }

            if (hover != null)
            {
                ResetHover();
            }

            hover = selectable;
            selectable.Selection.Hover();

            Events.Player.Selection.OnHover.Invoke(selectable);
        }

        public ISelectable GetHover()
        {
            return hover;
        }

        public ISelectable GetSelected()
        {
            return selected;
        }

        public void ResetHover()
        {
            if(hover == null)
            {
                return;
            }

            // The dehover event is raised before the object's own Dehover hook runs.
            Events.Player.Selection.OnDehover.Invoke(hover);

            hover.Selection.Dehover();
            hover = null;
        }

        public void SelectHovered(int subselectIndex = -1)
        {
            // Selecting what is already selected does nothing, so no deselect and reselect
            // happens.
            if (selected == hover)
                return;

            Select(this.hover, subselectIndex);
        }

        public void ClearSelection()
        {
            // Clearing the selection also clears the hover.
            ResetHover();

            if(selected == null )
            {
                return;
            }

            Events.Player.Selection.OnDeselect.Invoke(selected);
            selected.Selection.Deselect();
            selected = null;
        }

        public void Select(ISelectable selectable, int subselectIndex = -1, int subselectionRawIndex = -1)
        {
            // A hover-only object leaves the current selection untouched.
            if (selectable.OnlyHover)
            {
                return;
            }

            // The old selection is cleared before the tutorial check, so a selectable the tutorial
            // rejects still removes the previous selection and hover.
            ClearSelection();

            if (TutorialManager.IsActive)
            {
                if (!TutorialManager.IsSelectableAvailable(selectable))
                {
                    return;
                }
                Events.Player.Tutorial.OnSelectableClick.Invoke(selectable);
            }

            selected = selectable;
            // The object stays stored as selected even if its Select returns false; only the
            // OnSelect event is skipped.
            if (selected.Selection.Select(subselectIndex, subselectionRawIndex))
            {
                Events.Player.Selection.OnSelect.Invoke(selected);
            }
        }
    }
}
