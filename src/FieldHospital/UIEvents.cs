/*
 * Groups UI event channels into six holder objects exposed as properties of an EventsHolder
 * subclass, so senders and listeners meet on a shared field such as Other.OnCallCUI. Every event
 * and holder is created by its initializer, so none is null, and the private setters stop outside
 * code from replacing a holder. The holders carry no logic; behaviour lies with whoever raises and
 * subscribes to each event.
 */
using System.Collections.Generic;
using Base;
using Base.Events;
using static Base.Events.Generic;
using Base.GenericEvents;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class UIEvents : EventsHolder
    {
        public UIEvents.OtherHolder Other { get; private set; } = new UIEvents.OtherHolder();

        public UIEvents.InputsHolder Input { get; private set; } = new UIEvents.InputsHolder();

        public UIEvents.IconsHolder Icons { get; private set; } = new UIEvents.IconsHolder();

        public UIEvents.RadialsHolder Radials { get; private set; } = new UIEvents.RadialsHolder();

        public UIEvents.TimelineHolder Timeline { get; private set; } = new UIEvents.TimelineHolder();

        public UIEvents.CustomChoicePromptHolder CustomChoicePrompt { get; private set; } = new UIEvents.CustomChoicePromptHolder();

        /// <summary>
        /// Miscellaneous HUD, interior, compendium, task-view and logo events that fit no narrower
        /// group.
        /// </summary>
        public class OtherHolder
        {
            /// <summary>
            /// The toggle takes no argument while the post-toggle event carries a bool, so
            /// listeners of the second receive the resulting state.
            /// </summary>
            public Event OnGovernDecisionHUDToggle = new Event();
            public Event<bool> OnPostGovernDecisionHUDToggle = new Event<bool>();
            public Event<bool> OnSelectionHUDToggle = new Event<bool>();
            public Event OnUIDeactivated = new Event();
            /// <summary>
            /// Interior events are keyed by string; focus enter and exit pass two strings each.
            /// </summary>
            public Event<string, bool> OnInteriorOpen = new Event<string, bool>();
            public Event<string> OnAdmissionInteriorFocusChange = new Event<string>();
            public Event<PatientCard> OnCardFocusChange = new Event<PatientCard>();
            public Event<string> OnAdmissionInteriorCommunicate = new Event<string>();
            public Event<string, string> OnInteriorFocusEnter = new Event<string, string>();
            public Event<string, string> OnInteriorFocusExit = new Event<string, string>();
            /// <summary>
            /// Log on and off are separate parameterless events rather than one bool event.
            /// </summary>
            public Event OnToggleLogOn = new Event();
            public Event OnToggleLogOff = new Event();
            /// <summary>
            /// OnCallCUI opens by string, OnCloseCUI closes with no argument, and
            /// OnCallCUIChildview passes two strings.
            /// </summary>
            public Event<string> OnCallCUI = new Event<string>();
            public Event OnCloseCUI = new Event();
            public Event<string, string> OnCallCUIChildview = new Event<string, string>();
            public Event<bool> OnCUIToggle = new Event<bool>();
            public Event<string, bool> OnUIToggle = new Event<string, bool>();
            /// <summary>
            /// Compendium events pass single entries for show and page switch, and the whole list
            /// of entries on close.
            /// </summary>
            public Event<HUDCompendiumEntry, bool> OnCompendiumShow = new Event<HUDCompendiumEntry, bool>();
            public Event<string> OnCompendiumCall = new Event<string>();
            public Event<HUDCompendiumEntry> OnCompendiumSwitchPage = new Event<HUDCompendiumEntry>();
            public Event<List<HUDCompendiumEntry>> OnCompendiumClose = new Event<List<HUDCompendiumEntry>>();
            /// <summary>
            /// Carries a string-to-int dictionary, two strings and an int; the engineer variant
            /// drops the dictionary.
            /// </summary>
            public Event<Dictionary<string, int>, string, string, int> OnCallTaskView = new Event<Dictionary<string, int>, string, string, int>();
            public Event<string, string, int> OnCallTaskEngineerView = new Event<string, string, int>();
            public Event OnTaskViewClose = new Event();
            /// <summary>
            /// Accepting a task view passes a string with the list of ActorHuman chosen for it.
            /// </summary>
            public Event<string, List<ActorHuman>> OnAcceptTaskView = new Event<string, List<ActorHuman>>();
            public Event<bool> OnTooltipsToggle = new Event<bool>();
            public Event<ActorBuilding> OnCallSimpleBuildingView = new Event<ActorBuilding>();
            /// <summary>
            /// Passes an int and a float; OnSkipSimpleLogo takes no data.
            /// </summary>
            public Event<int, float> OnShowSimpleLogo = new Event<int, float>();
            public Event OnSkipSimpleLogo = new Event();
        }

        public class InputsHolder
        {
            /// <summary>
            /// Both input events pair a string with the Input System callback context, which
            /// carries the action phase and its read value.
            /// </summary>
            public Event<string, InputAction.CallbackContext> OnAction = new Event<string, InputAction.CallbackContext>();
            public Event<string, InputAction.CallbackContext> OnAxis = new Event<string, InputAction.CallbackContext>();
        }

        public class IconsHolder
        {
            /// <summary>
            /// Request, dispose and refresh all pass the same IHUDIcon, so one listener can track
            /// an icon through its lifetime.
            /// </summary>
            public Event<IHUDIcon> OnRequest = new Event<IHUDIcon>();
            public Event<IHUDIcon> OnDispose = new Event<IHUDIcon>();
            public Event<IHUDIcon> OnRefresh = new Event<IHUDIcon>();
        }

        public class RadialsHolder
        {
            /// <summary>
            /// Each radial toggle carries a bool state.
            /// </summary>
            public Event<bool> OnCUIRadial = new Event<bool>();
            public Event<bool> OnSpecificRadial = new Event<bool>();
            public Event<bool> OnTimescaleRadial = new Event<bool>();
            public Event OnRadialTutorial = new Event();
            /// <summary>
            /// Gamepad navigation passes a Vector2 with a bool, while pointer navigation passes
            /// only a string.
            /// </summary>
            public Event<UnityEngine.Vector2, bool> OnRadialNavigateGamepad = new Event<UnityEngine.Vector2, bool>();
            public Event<string, bool> OnRadialElementHidden = new Event<string, bool>();
            public Event<string, bool> OnRadialHidden = new Event<string, bool>();
            public Event OnCheckRadial = new Event();
            public Event<string> OnRadialNavigatePointer = new Event<string>();
            public Event OnForceRadialClose = new Event();
            public Event<string> OnRadialShortcut = new Event<string>();
        }

        public class TimelineHolder
        {
            /// <summary>
            /// Adds a timeline marker of the given type for an Actor, with a string.
            /// </summary>
            public Event<HUDTimeline.TimelineMarkerType, Actor, string> OnAddActorState = new Event<HUDTimeline.TimelineMarkerType, Actor, string>();
            public Event OnStartTimeline = new Event();
            /// <summary>
            /// Music start and tick both pass the HUDTimelineMarker they concern.
            /// </summary>
            public Event<HUDTimelineMarker> OnStartMarkerMusic = new Event<HUDTimelineMarker>();
            public Event<HUDTimelineMarker> OnMarkerTick = new Event<HUDTimelineMarker>();
            public Event OnForceRefreshCounter = new Event();
            public Event<bool> OnToggle = new Event<bool>();
        }

        public class CustomChoicePromptHolder
        {
            /// <summary>
            /// The three prompt kinds share one signature: a choice callback and two bools.
            /// </summary>
            public Event<ICommunicateChoiceCallback, bool, bool> OnEmergencyOpen = new Event<ICommunicateChoiceCallback, bool, bool>();
            public Event<ICommunicateChoiceCallback, bool, bool> OnStaffEventOpen = new Event<ICommunicateChoiceCallback, bool, bool>();
            public Event<ICommunicateChoiceCallback, bool, bool> OnLevelUpOpen = new Event<ICommunicateChoiceCallback, bool, bool>();
            /// <summary>
            /// Choices are added one CommunicateChoiceInfo per raise, through a separate event for
            /// each prompt kind.
            /// </summary>
            public Event<ChoicePromptHolder.CommunicateChoiceInfo> OnAddEmergencyChoice = new Event<ChoicePromptHolder.CommunicateChoiceInfo>();
            public Event<ChoicePromptHolder.CommunicateChoiceInfo> OnAddStaffEventChoice = new Event<ChoicePromptHolder.CommunicateChoiceInfo>();
            public Event<ChoicePromptHolder.CommunicateChoiceInfo> OnAddLevelUpChoice = new Event<ChoicePromptHolder.CommunicateChoiceInfo>();
        }
    }
}
