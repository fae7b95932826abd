/*
 * Shows one wounded person as a row in the backstage list: face, name, job, current location,
 * wound, and a state tint that follows health. AssignActor fills the row once from the actor,
 * while Update keeps the tint and the location progress slider current every frame. The priority
 * buttons forward to the parent HUDGoverningWoundedView, which raises the priority event and
 * rebuilds the whole list. The carry button flips the actor's "dontCarry" param. OnAction maps
 * input ids to those same calls, and the parent view decides which priority buttons are visible
 * through TogglePriorityIncrease and TogglePriorityDecrease.
 */
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FieldHospital{
    /// <summary>
    /// This class is responsible for an ActorHuman entry in the backstage management.
    /// </summary>
    public class HUDGoverningWoundedEntry : HUDScrollElement{
        //================================================================================================================================
        // FIELDS

        [SerializeField]
        Color bestStateColor, worstStateColor;
        [SerializeField]
        Image stateImage;
        [SerializeField]
        Image actorImage;
        [SerializeField]
        TMP_Text actorName;
        [SerializeField]
        TMP_Text actorJob;
        [SerializeField]
        Image actorLocationImage;
        [SerializeField]
        TMP_Text actorLocationDescription;
        [SerializeField]
        UnityEngine.UI.Slider actorLocationProgress;
        [SerializeField]
        Image actorWoundImage;
        [SerializeField]
        TMP_Text actorWoundDescription;

        [SerializeField]
        Button incPriorityButton;
        [SerializeField]
        Button decPriorityButton;
        /// <summary>
        /// Shown only when the actor has no container and lies outside the owner's house volume;
        /// the accepted marker below it is visible while carrying is allowed ("dontCarry" not set).
        /// </summary>
        [SerializeField]
        GameObject allowCarryButton;
        [SerializeField]
        GameObject allowCarryButtonAccepted;

        /// <summary>
        /// True once the wound is identified ("wound_identified" &gt; 0); set in
        /// ProcessActorLocation and read by UpdateState every frame.
        /// </summary>
        bool updateActorState;

        //================================================================================================================================
        // PROPERTIES

        HUDGoverningWoundedView WoundedView => ParentScrollView.ParentView as HUDGoverningWoundedView;
        /// <summary>
        /// Set only through AssignActor; Update reads it every frame once the tint or the slider is
        /// active, so the row needs an actor before it is shown.
        /// </summary>
        public ActorHuman Actor { get; private set; }

        //================================================================================================================================
        // CLASS STUFF

        public void AssignActor(ActorHuman actor) {
            // The actor must be stored first, because each Process call below reads Actor rather
            // than taking a parameter.
            Actor = actor;
            ProcessActorData();
            // Besides the location text and icon, this also decides updateActorState, the slider's
            // visibility and the carry buttons.
            ProcessActorLocation();
            ProcessActorWound();
        }

        //================================================================================================================================
        // HELPERS

        private void Update() {
            // The tint is updated before the early return, so it keeps following health even on
            // rows without a slider.
            UpdateState();

            // The slider is only switched on by ProcessActorLocation for rehab, the surgical ward,
            // or an admission tent while identification runs.
            if(!actorLocationProgress.IsActive()) return;

            // Default value: 0 while the actor has negative states, 1 otherwise; the checks below
            // override it.
            actorLocationProgress.value = Actor.HasNegativeStates() ? 0 : 1;
            // Order of precedence: operation progress, then identification progress, then for a
            // rehab tent the mean of health and energy, e.g. health 0.6 and energy 0.8 give 0.7.
            if(Actor.CurrentBehaviour is AIBehaviourOperate behaviourOperate) 
                actorLocationProgress.value = behaviourOperate.PercentProgress;
            else if(Actor.CurrentBehaviour is AIBehaviourIdentifyWounded idWounded)
                actorLocationProgress.value = idWounded.Progress;
            else{
                ActorBuilding building = Actor.ActorContaining as ActorBuilding;
                if(building && building.IsType("rehab_tent"))
                    actorLocationProgress.value = (Actor.HealthPercentage + Actor.EnergyPercentage)/2;
            }
        }

        private void UpdateState() {
            // The row stays white until the wound is identified.
            if(!updateActorState) {
                stateImage.color = Color.white;
            }else{
                // Color.Lerp clamps t to [0,1]; a health percentage of 0.25 gives a colour a
                // quarter of the way from worstStateColor to bestStateColor.
                float t = Actor.HealthPercentage;
                stateImage.color = Color.Lerp(worstStateColor, bestStateColor, t);
            }
        }

        private void ProcessActorData() {
            actorImage.sprite = Actor.Face;
            actorName.SetText(Actor.ToStringShort(), true);
            // The job id is first mapped to its unit entry's id_no_tier, and that key is then
            // looked up in the language table.
            actorJob.SetText(GameData.Lang[GameData.Units[Actor.Job].id_no_tier], true);
        }

        private void ProcessActorLocation() {
            // The container can be a carrying human, a vehicle, a building, or null, meaning the
            // actor is lying outside.
            Actor actor = Actor.ActorContaining;
            // Hidden by default; only the rehab, surgical ward and identification branches switch
            // it back on.
            actorLocationProgress.gameObject.SetActive(false);
            updateActorState = Actor.GetParam("wound_identified") > 0;
            UpdateState();

            // Both carry buttons start hidden, and only the no-container branch below can show
            // them.
            allowCarryButton.SetActive(false);
            allowCarryButtonAccepted.SetActive(false);

            if(actor != null) {
                if(actor is ActorHuman) {
                    // A containing human counts as a carrier only while its current behaviour is
                    // AIBehaviourCarry; otherwise the location is shown as "???" with no icon.
                    AIBehaviourCarry behaviourCarry = actor.CurrentBehaviour as AIBehaviourCarry;
                    if(behaviourCarry != null) {
                        actorLocationImage.sprite = WoundedView.GovernView.OnTheMove;
                        // The destination picks the text: surgical ward means hospital, rehab tent
                        // means rehab, and any other building means admission.
                        if(behaviourCarry.CarryDestination != null) {
                            if(behaviourCarry.CarryDestination.IsType("hospital_surgical_ward"))
                                actorLocationDescription.SetText(GameData.Lang["HUD_GOV_ActorMovedToHospital"]);
                            else if(behaviourCarry.CarryDestination.IsType("rehab_tent"))
                                actorLocationDescription.SetText(GameData.Lang["HUD_GOV_ActorMovedToRehab"]);
                            else
                                actorLocationDescription.SetText(GameData.Lang["HUD_GOV_ActorMovedToAdmission"]);
                        }else{
                            actorLocationDescription.SetText("???");
                            actorLocationImage.sprite = null;
                        }
                    }else{
                        actorLocationDescription.SetText("???");
                        actorLocationImage.sprite = null;
                    }
                }else if(actor is ActorVehicle) {
                    actorLocationDescription.SetText(GameData.Lang["HUD_GOV_ActorInAmbulance"]);
                    actorLocationImage.sprite = WoundedView.GovernView.InAmbulance;
                }else{
                    // Any container that is neither a human nor a vehicle is treated as a
                    // building.
                    ActorBuilding building = Actor.ActorContaining as ActorBuilding;
                    if(building.IsType("rehab_tent")) {
                        actorLocationProgress.gameObject.SetActive(true);
                        actorLocationDescription.SetText(GameData.Lang["HUD_GOV_ActorInRehab"]);
                        actorLocationImage.sprite = WoundedView.GovernView.InRehab;
                        // The starting value uses the same health and energy mean that Update
                        // keeps refreshing.
                        actorLocationProgress.value = (Actor.HealthPercentage + Actor.EnergyPercentage)/2;
                    }else if(building.IsType("hospital_surgical_ward")) {
                        actorLocationProgress.gameObject.SetActive(true);
                        actorLocationDescription.SetText(GameData.Lang["HUD_GOV_ActorOperated"]);
                        actorLocationImage.sprite = WoundedView.GovernView.InHospital;
                        AIBehaviourOperate behaviourOperate = Actor.CurrentBehaviour as AIBehaviourOperate;
                        // Without an operate behaviour the surgical ward progress is shown as 0.
                        if(behaviourOperate == null) actorLocationProgress.value = 0;
                        else actorLocationProgress.value = behaviourOperate.PercentProgress;
                    }else if(building.IsType("train_station")) {
                        actorLocationDescription.SetText(GameData.Lang["HUD_GOV_ActorInRailroad"]);
                        actorLocationImage.sprite = WoundedView.GovernView.InRailroadStation;
                    }else{
                        // Any building that is not rehab, surgical ward or train station is shown
                        // as the admission tent.
                        actorLocationDescription.SetText(GameData.Lang["HUD_GOV_ActorInAdmission"]);
                        actorLocationImage.sprite = WoundedView.GovernView.InAdmissionTent;
                        // The admission slider appears only while an unidentified wound is being
                        // identified.
                        if(Actor.GetParam("wound_identified") == 0) {
                            AIBehaviourIdentifyWounded identifyWounded = Actor.CurrentBehaviour as AIBehaviourIdentifyWounded;
                            if(identifyWounded != null) {
                                actorLocationProgress.gameObject.SetActive(true);
                                actorLocationProgress.value = identifyWounded.Progress;
                            }
                        }
                    }
                }
            }else{
                // With no container the actor is outside; the owner's house volume decides between
                // the "within camp" and no man's land texts, and both use the no man's land icon.
                bool within = (PlayersManager.GetPlayerAgent(Actor.Owner) as PlayerGameAgent).Actors.IsActorWithinHouseVolume(Actor);
                actorLocationDescription.SetText(GameData.Lang[within ? "HUD_GOV_ActorOutsideWithinCamp" : "HUD_GOV_ActorInNML"]);
                actorLocationImage.sprite = WoundedView.GovernView.InNoMansLand;

                if(within){
                    allowCarryButton.SetActive(false);
                    allowCarryButtonAccepted.SetActive(false);
                }else{
                    // dis is true when carrying is disabled, which hides the accepted marker while
                    // the button itself stays visible.
                    bool dis = Actor.GetParam("dontCarry") > 0;
                    allowCarryButton.SetActive(true);
                    allowCarryButtonAccepted.SetActive(!dis);
                }
            }
        }

        private void ProcessActorWound() {
            // Only the first healable state is shown; an empty state id hides both the icon and
            // the description.
            string woundState = Actor.GetFirstHealableState().StateID;
            if(string.IsNullOrEmpty(woundState)) {
                actorWoundImage.gameObject.SetActive(false);
                actorWoundDescription.gameObject.SetActive(false);
            }else{
                actorWoundImage.gameObject.SetActive(true);
                actorWoundDescription.gameObject.SetActive(true);
                // An unidentified wound shows the generic unknown icon and text; an identified one
                // uses the state id both as the icon key and as the language key.
                if(Actor.GetParam("wound_identified") == 0) {
                    actorWoundImage.sprite = IconContainer.UnknownWound;
                    actorWoundDescription.SetText(GameData.Lang["HUD_GOV_UnknownWound"]);
                }else{
                    actorWoundImage.sprite = IconContainer.FindWoundIcon(woundState);
                    actorWoundDescription.SetText(GameData.Lang[woundState]);
                }
            }
        }

        //================================================================================================================================
        // BUTTON CALLS

        public void TogglePriorityIncrease(bool state) {
            // Called by the parent view's OnRefresh, which hides this button on the first entry.
            incPriorityButton.gameObject.SetActive(state);
        }
        public void TogglePriorityDecrease(bool state) {
            // Called by the parent view's OnRefresh, which hides this button on the last entry.
            decPriorityButton.gameObject.SetActive(state);
        }

        public void OnIncreasePriority() {
            // The view raises the priority event and refreshes, which reassigns every entry, so
            // this row may show a different actor afterwards.
            WoundedView.OnPriorityIncrease(this);
        }

        public void OnDecreasePriority() {
            WoundedView.OnPriorityDecrease(this);
        }

        public void ToggleCarry() {
            // Flips the param: if "dontCarry" was 1 it becomes 0 and the accepted marker is shown;
            // if it was 0 it becomes 1 and the marker is hidden.
            bool wasTraitSet = Actor.GetParam("dontCarry") > 0;
            Actor.SetParamModifier("dontCarry", wasTraitSet ? 0 : 1);
            allowCarryButtonAccepted.SetActive(wasTraitSet);
        }

        //================================================================================================================================
        // INHERITED

        public override void OnAction(string id) {
            // Input ids map to the same actions as the on-screen buttons; any other id is ignored.
            if(id == "Action") ToggleCarry();
            else if(id == "OtherInput1") OnIncreasePriority();
            else if(id == "OtherInput2") OnDecreasePriority();
        }

        public override void OnSelect(bool withMouse) {
            // Input helpers are shown only next to buttons that are currently visible on this row.
            base.OnSelect(withMouse);
            if(allowCarryButton.gameObject.activeSelf)
                ParentScrollView.ParentView.TryShowHelper("Action", allowCarryButton.transform as RectTransform);
            if(incPriorityButton.gameObject.activeSelf)
                ParentScrollView.ParentView.TryShowHelper("OtherInput1", incPriorityButton.transform as RectTransform);
            if(decPriorityButton.gameObject.activeSelf)
                ParentScrollView.ParentView.TryShowHelper("OtherInput2", decPriorityButton.transform as RectTransform);
        }

        public override void Deselect() {
            // All three helpers are hidden whether or not their buttons were shown.
            ParentScrollView.ParentView.TryHideHelper(allowCarryButton.transform as RectTransform);
            ParentScrollView.ParentView.TryHideHelper(incPriorityButton.transform as RectTransform);
            ParentScrollView.ParentView.TryHideHelper(decPriorityButton.transform as RectTransform);
        }
    }
}
