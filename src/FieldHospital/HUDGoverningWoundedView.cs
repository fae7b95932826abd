/*
 * Lists the player's wounded that pass one filter, chosen per instance in the inspector, as pooled
 * entries inside a scroll view. Initialize creates a pool of hidden entries. OnRefresh hides all
 * of them, then shows one per compatible actor in the order of the wounded container, growing the
 * pool when needed and setting the priority arrows by position. While the view is active,
 * wounded-list, identification, behaviour and holder events call Refresh. CountActorsCompatible
 * applies the same filter, and HUDGoverningView uses it to pick the default subview.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital{
    /// <summary>
    /// Lists the wounded that match the selected filter in the backstage management.
    /// </summary>
    public class HUDGoverningWoundedView : HUDView {
        /// <summary>
        /// Selects which branch of IsActorCompatible decides membership in this list.
        /// </summary>
        private enum ListFiltering {
            WaitingForAdmission = 0,
            AdmissionInitial = 1,
            AdmissionIdentified = 2,
            Operation = 3,
            Rehab = 4
        }

        [SerializeField]
        GameObject entryPrefab;
        [SerializeField]
        HUDScrollView scrollView;
        [SerializeField]
        ListFiltering filter;

        /// <summary>
        /// Entries are created up front so that most refreshes need no Instantiate; AddEntry grows
        /// the list beyond this when more actors match.
        /// </summary>
        const int INITIAL_COUNT = 200;
        List<HUDGoverningWoundedEntry> entries;

        /// <summary>
        /// Cast of subParent; entries read their location icons from it.
        /// </summary>
        public HUDGoverningView GovernView => subParent as HUDGoverningView;

        //================================================================================================================================
        // INITIALIZATION

        public override void Initialize() {
            base.Initialize();
            entries = new List<HUDGoverningWoundedEntry>(INITIAL_COUNT);
            for(int i = 0; i < INITIAL_COUNT; i++)
                AddEntry();
        }

        //================================================================================================================================
        // HELPERS

        protected override void OnActivate() {
            // Unsubscribing first keeps a repeated activation from adding the same handlers twice;
            // removing a handler that was never added does nothing.
            UnsubscribeEvents();
            SubscribeEvents();
        }
        protected override void OnDeactivate() {
            UnsubscribeEvents();
        }

        void SubscribeEvents() {
            Events.Gameplay.Wounded.OnListRefresh += Refresh;
            Events.Player.Controls.OnAIBehaviourCreated += OnBehaviourAssigned;
            Events.Gameplay.Wounded.OnIdentify += OnWoundedItenditied;
            Events.ActorsHolder.OnEnter += OnEnterLeaveHolder;
            Events.ActorsHolder.OnLeave += OnEnterLeaveHolder;
        }

        void UnsubscribeEvents() {
            Events.Gameplay.Wounded.OnListRefresh -= Refresh;
            Events.Player.Controls.OnAIBehaviourCreated -= OnBehaviourAssigned;
            Events.Gameplay.Wounded.OnIdentify -= OnWoundedItenditied;
            Events.ActorsHolder.OnEnter -= OnEnterLeaveHolder;
            Events.ActorsHolder.OnLeave -= OnEnterLeaveHolder;
        }

        //================================================================================================================================
        // INHERITED

        public int CountActorsCompatible() {
            int count = 0;
            // Uses the same filter as OnRefresh but only counts, without touching any entries.
            foreach(ActorHuman actor in (PlayersManager.GetPlayerAgent(0) as PlayerHuman).WoundedActors.Container) {
                if(!IsActorCompatible(actor)) continue;
                count++;
            }
            return count;
        }

        protected override void OnRefresh() {
            PlayerHuman player = (PlayersManager.GetPlayerAgent(0) as PlayerHuman);

            // Every entry is hidden and detached from the scroll view first; only compatible
            // actors get an entry shown again.
            scrollView.ClearContents(false);
            for(int i = 0; i < entries.Count; i++)
                entries[i].gameObject.SetActive(false);

            int index = 0;
            foreach(ActorHuman actor in player.WoundedActors.Container) {
                if(!IsActorCompatible(actor)) continue;

                // Grows the pool when more actors match than entries exist.
                if(index >= entries.Count) AddEntry();
                scrollView.AddElement(entries[index], false);
                entries[index].AssignActor(actor);
                entries[index].gameObject.SetActive(true);
                entries[index].transform.LocalReset();
                // Every entry after the first can move up, and every entry can move down until the
                // last one is fixed below.
                entries[index].TogglePriorityIncrease(index > 0);
                entries[index].TogglePriorityDecrease(true);
                index++;
            }
            // The last shown entry cannot move further down.
            if(index > 0) entries[index - 1].TogglePriorityDecrease(false);
            // With a single entry both arrows stay hidden.
            if(index == 1) {
                entries[0].TogglePriorityIncrease(false);
                entries[0].TogglePriorityDecrease(false);
            }

            // Navigation is rebuilt after all elements are added, so it links only the visible
            // entries.
            scrollView.RefreshNavigation();
        }

        private bool IsActorCompatible(ActorHuman actor) {
            // Actors with zero health are excluded from every filter.
            if(actor.Health == 0) return false;
            switch(filter) {
            // For an unhealthy actor: outside or in a vehicle passes, in an admission or rehab
            // tent fails, and anywhere else passes only while unidentified; healthy actors fail.
            case ListFiltering.WaitingForAdmission: {
                    if(!actor.IsHealthy()) {
                        Actor containing = actor.ActorContaining;

                        if(containing == null || containing is ActorVehicle) return true;

                        ActorBuilding containingBuilding = containing as ActorBuilding;
                        if(containingBuilding != null) {
                            if(containingBuilding.IsType("admission_tent") ||
                                containingBuilding.IsType("rehab_tent"))
                                return false;
                        }
                        return actor.GetParam("wound_identified") == 0;
                    } else break;
                }
            // Only unidentified actors inside an admission tent pass.
            case ListFiltering.AdmissionInitial: {
                    if(actor.GetParam("wound_identified") != 0) return false;
                    ActorBuilding actorBuilding = actor.ActorContaining as ActorBuilding;
                    if(actorBuilding == null) return false;
                    if(actorBuilding.IsType("admission_tent")) return true;
                    else break;
                }
            case ListFiltering.AdmissionIdentified: {
                    // Only actors with "wound_identified" exactly 1 inside an admission tent pass.
                    if(actor.GetParam("wound_identified") == 1) {
                        ActorBuilding actorBuilding = actor.ActorContaining as ActorBuilding;
                        if(actorBuilding && actorBuilding.IsType("admission_tent")) return true;
                    } else break;
                }
                break;
            case ListFiltering.Operation:
                // Any actor with an operate behaviour passes, wherever it is.
                return actor.HasBehaviourOfType(BehaviourType.Operate);
            case ListFiltering.Rehab: {
                    // Any actor without negative states passes, regardless of location.
                    return !actor.HasNegativeStates();
                }
            }
            return false;
        }

        void AddEntry() {
            // New entries are parented under the scroll contents and start hidden until OnRefresh
            // assigns an actor.
            HUDGoverningWoundedEntry entry = Instantiate(entryPrefab).GetComponent<HUDGoverningWoundedEntry>();
            entry.transform.SetParent(scrollView.ScrollContents);
            entries.Add(entry);
            entry.gameObject.SetActive(false);
        }

        //================================================================================================================================
        // BUTTONS

        public void OnPriorityIncrease(HUDGoverningWoundedEntry entry) {
            // +1 raises and -1 lowers the actor's priority.
            Events.Gameplay.Wounded.OnPriorityChange.Invoke(entry.Actor, 1);
            Refresh();
        }

        public void OnPriorityDecrease(HUDGoverningWoundedEntry entry) {
            Events.Gameplay.Wounded.OnPriorityChange.Invoke(entry.Actor, -1);
            Refresh();
        }

        public void OnGreenFlag(HUDGoverningWoundedEntry entry) {
            // Setting "ready_for_operation" to 1 makes
            // HUDGoverningPatientCardsManager.ReloadPatients leave this actor out of the decision
            // cards.
            entry.Actor.SetParamModifier("ready_for_operation", 1);
            Refresh();
        }

        //================================================================================================================================
        // EVENTS

        void OnEnterLeaveHolder(ActorHolder holder, ActorHuman human) {
            // Healthy actors entering or leaving a holder do not trigger a refresh.
            if(human.IsHealthy())
                return;
            Refresh();
        }

        void OnBehaviourAssigned(AIBehaviour behaviour) {
            // Only identify-wounded behaviours owned by player 0 trigger a refresh.
            if(behaviour.Owner != 0)
                return;
            if(behaviour.Type != BehaviourType.IdentifyWounded)
                return;
            Refresh();
        }

        void OnWoundedItenditied(ActorHuman wounded) {
            Refresh();
        }

        
    }
}
