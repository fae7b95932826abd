using UnityEngine;
using Base.Events;

namespace FieldHospital
{
	/// <inheritdoc />
    public class PlayerEvents : EventsHolder
    {
        #region Internal Holders

        /// <summary>
        /// Events related to player inputs
        /// </summary>
        public InputsHolder Input { get; private set; } = new InputsHolder();

        /// <summary>
        /// Events related to actor selection process
        /// </summary>
        public SelectionHolder Selection { get; private set; } = new SelectionHolder();

        /// <summary>
        /// Events related to actor control events
        /// </summary>
        public ControlsHolder Controls { get; private set; } = new ControlsHolder();

        /// <summary>
        /// Events related to player global state that right side UI displays
        /// </summary>
        public StateHolder State { get; private set; } = new StateHolder();
        
        /// <summary>
        /// Events related to tutorial tips
        /// </summary>
        public TutorialHolder Tutorial { get; private set; } = new TutorialHolder();

        #endregion

        #region Events

        /// <summary>
        /// Events related to player input
        /// </summary>
        public class InputsHolder
        {
            /// <summary>
            /// Invoked on Escape press
            /// </summary>
            public Event OnCancel = new Event();
            
            /// <summary>
            /// Invoked on Space press
            /// </summary>
            public Event OnIGM = new Event();

            /// <summary>
            /// Invoked on dialogue skip
            /// </summary>
            public Event OnSkipDialogue = new Event();

            /// <summary>
            /// Invoked on cinematic skip
            /// </summary>
            public Event OnSkipCinematic = new Event();

            /// <summary>
            /// Invoked when user press emergency button
            /// </summary>
            public Event OnEmergencyInput = new Event();
        }

        /// <summary>
        /// Events related to actor's selection
        /// </summary>
        public class SelectionHolder
        {
            /// <summary>
            /// Invoked when cursor goes above the selectable
            /// arg №1 : Current selectable object, i.e Actor/Building  
            /// </summary>
            public Event<ISelectable> OnHover = new Event<ISelectable>();
            
            /// <summary>
            /// Invoked when cursor goes away from the hovered selectable
            /// arg №1 : Last hovered selectable object, i.e Actor/Building  
            /// </summary>
            public Event<ISelectable> OnDehover = new Event<ISelectable>();
            
            /// <summary>
            /// Invoked on every terrain collision of mouse pointer
            /// arg №1 : Position where the cursor hits terrain 
            /// </summary>
            public Event<Vector3> OnTerrainHover = new Event<Vector3>();
            
            /// <summary>
            /// Invoked on predated / deselected selectable
            /// arg №1 : Selectable that was predated / deselected 
            /// </summary>
            public Event<ISelectable> OnSelect = new Event<ISelectable>();
            
            /// <summary>
            /// Invoked when player releases mouse button on select / deselect pair
            /// arg №1 : Selectable that was predated / deselected 
            /// </summary>
            public Event<ISelectable> OnDeselect = new Event<ISelectable>();
        }

        /// <summary>
        /// Events related to actor controls
        /// </summary>
        public class ControlsHolder
        {
            /// <summary>
            /// Invoked when some task got assigned to actors
            /// </summary>
            public Event OnAssignTask = new Event();
            
            /// <summary>
            /// Invoked when new behaviour is produced, i.e on all direct task executions
            /// arg №1 : Behaviour that was created 
            /// </summary>
            public Event<AIBehaviour> OnAIBehaviourCreated = new Event<AIBehaviour>();
        }
        
        /// <summary>
        /// Events related to global player state
        /// Global state contains core resources, time, etc.
        /// </summary>
        public class StateHolder
        {
            /// <summary>
            /// Invoked when some resource change
            /// arg №1 : Name of the changed resource
            /// </summary>
            public Event<string> OnResourceChange = new Event<string>();
            
            /// <summary>
            /// Invoked when meta param (i.e morale) changes
            /// arg №1 : Meta param name that changed
            /// </summary>
            public Event<string> OnMetaParamChange = new Event<string>();

            /// <summary>
            /// Invoked on building upgrade finish
            /// arg №1 : Name of the upgrade completed
            /// </summary>
            public Event<string> OnUpgradeCompleted = new Event<string>();

            /// <summary>
            /// Properly only invoked only once - on the moment of actors count > 0
            /// arg №1 : Total count of alive civilians
            /// </summary>
            public Event<int> OnCiviliansCountChanged = new Event<int>();

            /// <summary>
            /// Invoked when all level singletones have been initialized
            /// </summary>
            public Event OnLevelInitialized = new Event();
        }
        
        /// <summary>
        /// Events related to tutorial UI
        /// </summary>
        public class TutorialHolder
        {
            /// <summary>
            /// This is the only tutorial event with a bool argument. It is one event for both
            /// directions of the toggle, unlike the separate On and Off events used for the quest
            /// sidebar.
            /// </summary>
            public Event<bool> OnToggle = new Event<bool>();
            /// <summary>
            /// It carries no arguments, so handlers must read the marker state themselves when it
            /// fires.
            /// </summary>
            public Event OnMarkerHUDRefresh = new Event();
            /// <summary>
            /// This is a separate instance from OnMarkerSelect, so a handler on click is not called
            /// on select.
            /// </summary>
            public Event OnMarkerClick = new Event();
            /// <summary>
            /// It carries no arguments, like OnMarkerClick. Neither event says which marker was
            /// involved.
            /// </summary>
            public Event OnMarkerSelect = new Event();
            /// <summary>
            /// This is the only click event here that passes the clicked ISelectable. OnSimpleClick
            /// below passes nothing.
            /// </summary>
            public Event<ISelectable> OnSelectableClick = new Event<ISelectable>();
            /// <summary>
            /// It carries no arguments, so handlers cannot tell what was clicked. Use
            /// OnSelectableClick when the target matters.
            /// </summary>
            public Event OnSimpleClick = new Event();
            /// <summary>
            /// It carries no arguments. The misspelled name must be kept as written by every caller
            /// and subscriber.
            /// </summary>
            public Event OnTutorialRefreshToggledElemends = new Event();
        }
        #endregion
    }
}
