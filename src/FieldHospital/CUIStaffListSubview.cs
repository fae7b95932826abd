/*
 * Lists the player's staff of one configured job in a scroll view and shows a profile card with a
 * live status line and progress bar for the selected member. Rows are built on refresh, and
 * selecting a row calls RefreshProfile. Update then re-evaluates the selected actor's status every
 * frame through the static UpdateStatus, which row elements also call for their own labels. While
 * active, it listens to operation finish and fail events so the card of the selected head doctor
 * is refreshed.
 */
using Base;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace FieldHospital
{
    public class CUIStaffListSubview : HUDView
    {
        [Header("Deceased List")]
        [SerializeField] private HUDScrollView scrollView;
        /// <summary>
        /// Job id passed to GetAllActorsWithJob; it decides which staff this subview lists.
        /// </summary>
        [SerializeField] private string job;
        /// <summary>
        /// Pool name from which row elements are taken.
        /// </summary>
        [SerializeField] private string elementPool;
        [SerializeField] private TMP_Text counter;
        [SerializeField] private GameObject infoParent;
        [SerializeField] private TMP_Text status;
        [SerializeField] private GameObject progressBar;
        [SerializeField] private Image progressFill;
        [SerializeField] private HUDStaffMemberCard memberCard;
        [SerializeField] private RectTransform counterRect;

        /// <summary>
        /// Preallocated three-character builder reused for the member count text.
        /// </summary>
        private StringBuilder _counterBuilder = new StringBuilder("999", 3);
        /// <summary>
        /// Actor whose profile is shown; null hides the profile and stops the per-frame status
        /// update.
        /// </summary>
        private ActorHuman _selected;

        protected override void OnActivate()
        {

        }

        protected override void PostActivate()
        {
            base.PostActivate();

            // Subscribed here and removed in PostDeactivate, so the handler only runs while the
            // subview is active; the two must stay paired.
            Events.Gameplay.Operation.OnFinish += RefreshAssigmentInformation;
            Events.Gameplay.Operation.OnFail += RefreshAssigmentInformation;
        }

        protected override void PostDeactivate()
        {
            base.PostDeactivate();

            Events.Gameplay.Operation.OnFinish -= RefreshAssigmentInformation;
            Events.Gameplay.Operation.OnFail -= RefreshAssigmentInformation;
        }

        public override void Refresh()
        {
            base.Refresh();

            RefreshList();
        }

        protected override void Update()
        {
            base.Update();

            // Unity null check: nothing is polled while no member is selected.
            if (!_selected)
                return;

            UpdateStatus(_selected, status, progressBar, progressFill);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _selected = null;
        }

        private void RefreshList()
        {
            // Clears the selection first, so the profile panel stays hidden until a row is chosen
            // again.
            RefreshProfile(null);
            scrollView.ClearContents();

            // A pooled list is filled by the player's actor registry with every actor holding this
            // job.
            var list = ObjectPool.GetFromGenericPool<System.Collections.Generic.List<ActorHuman>>();
            (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.GetAllActorsWithJob(job, ref list);

            foreach (ActorHuman actor in list)
            {
                // Members inside a vehicle, unhealthy or in rehab, or counted as civilians get no
                // row.
                if (actor.ActorContaining is ActorVehicle || actor.UnhealthyOrInRehab || actor.ConsideredCivilian)
                    continue;

                HUDScrollElementActor element = ObjectPool.GetFromPool(elementPool).GetComponent<HUDScrollElementActor>();
                scrollView.AddElement(element, false);
                // The row gets this view as its parent so that selecting it can call back into
                // RefreshProfile.
                element.InitializeHUDParent(this);
                element.AssignActor(actor);
            }

            scrollView.RefreshNavigation();

            // Shows the number of rows actually added, not the size of the job list, because
            // skipped actors are not counted.
            TextUtility.FillIntToStringBuilder(_counterBuilder, scrollView.ElementsCount);
            counter.SetText(_counterBuilder);

            // The counter text width can change, so the layout is rebuilt at once rather than on a
            // later frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(counterRect);
        }

        public virtual void RefreshProfile(ActorHuman actor)
        {
            _selected = actor;
            // The info panel shows only when an actor is given; passing null just hides it.
            infoParent.SetActive(actor != null);

            if (actor == null)
                return;

            memberCard.AssignActor(actor);

            UpdateStatus(actor, status, progressBar, progressFill);
        }

        public override bool TryInvokeInput(string type, InputAction.CallbackContext context)
        {
            if (context.performed && type == INPT_Scroll2)
            {
                // While the scroll input is held, its vertical axis drives the member card's
                // scrolling; the canceled phase below resets it to zero so scrolling stops.
                memberCard.SetScrollDir(context.ReadValue<Vector2>().y);
                return true;
            }

            if (context.canceled && type == INPT_Scroll2)
            {
                memberCard.SetScrollDir(0);
                return true;
            }

            return base.TryInvokeInput(type, context);
        }

        /// <summary>
        /// Chooses a localization key and, for measurable tasks, a progress value, then sets the
        /// text and the bar. Progress starts at -1, which means no bar, and is overwritten only by
        /// branches that read a task's progress. Nothing happens if statusText is null.
        /// </summary>
        public static void UpdateStatus(ActorHuman actor, TMP_Text statusText, GameObject progressBar, Image progressFill, TMP_Text additonalStatusText = null)
        {
            if (statusText == null)
                return;

            statusText.gameObject.SetActive(true);
            // Cleared so that the later empty check can tell whether a branch, such as the scout
            // branch, already wrote the text itself.
            statusText.text = "";
            string status = "";
            float progress = -1;

            // An actor not assigned to a building compatible with it is shown as resting, and none
            // of the job branches run.
            if (!(PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.ActorAssignedToCompatibleBuilding(actor))
            {
                status = "HUD_Resting";
            }

            if (string.IsNullOrEmpty(status))
            {
                if (actor.HasBehaviourOfType(BehaviourType.RestingPlaceLoop))
                {
                    status = "HUD_Resting";
                }
                else if (actor.IsJob("medic"))
                {
                    // Medics never show a progress bar.
                    progressBar.SetActive(false);

                    if (actor.IsIdle)
                        status = "HUD_Workers_Idle";
                    else if (actor.HasBehaviourOfType(BehaviourType.Carry))
                        status = "HUD_Workers_Medic_Carrying";
                    else
                        status = "HUD_Workers_MovingToBuilding";
                }
                else if (actor.IsJob("nurse"))
                {
                    // A nurse inside a staff lodging building, compared by tier-less type, is
                    // idle. Otherwise a nurse is moving while leaving or entering a holder, and
                    // working in any other case.
                    if ((actor.ActorContaining as ActorBuilding)?.TypeNoTier == GameData.Buildings.staff_lodging_t1.id_no_tier)
                    {
                        status = "HUD_Workers_Idle";
                    }
                    else
                    {
                        if (actor.HasBehaviourOfType(BehaviourType.LeaveEnterHolder))
                            status = "HUD_Workers_MovingToBuilding";
                        else
                            status = "HUD_Workers_Working";
                    }
                }
                else if (actor.IsJob("engineer"))
                {
                    if (actor.IsCurrentBehaviour(BehaviourType.LeaveEnterHolder))
                    {
                        // With only this behaviour on the stack the engineer is heading to its
                        // building; with more behaviours below it, it is on its way to a target.
                        if (actor.BehaviourStackCount == 1)
                            status = "HUD_Workers_MovingToBuilding";
                        else
                            status = "HUD_Workers_Engineer_MovingToTarget";
                    }
                    else
                    {
                        AIBehaviour ai = actor.CurrentBehaviour;

                        if (ai is AIBehaviourEngineeringTaskBase)
                        {
                            AIBehaviourEngineeringTaskBase task = ai as AIBehaviourEngineeringTaskBase;

                            if (task is AIBehaviourRepair)
                                status = "HUD_Workers_Engineer_Repairing";
                            else
                                status = "HUD_Workers_Engineer_Upgrading";

                            // Repair and upgrade tasks both report progress through their shared
                            // base class.
                            progress = task.Progress;
                        }
                        else if (ai is AIBehaviourProductionBuilding)
                        {
                            status = "HUD_Workers_Engineer_Producing";

                            AIBehaviourProductionBuilding pb = ai as AIBehaviourProductionBuilding;
                            // Production progress is read for the resource this particular actor
                            // is creating.
                            string resource = pb.GetResourceBeingCreated(actor);
                            progress = pb.GetCreationProgress(resource);
                        }
                        else
                        {
                            status = "HUD_Workers_Idle";
                        }
                    }
                }
                else if (actor.IsJob("doctor"))
                {
                    AIBehaviourOperate operateBehaviour = actor.CurrentBehaviour as AIBehaviourOperate;

                    if (operateBehaviour != null)
                    {
                        // Part zero of the operation means the patient has not arrived yet; any
                        // later part shows operating with its percent progress.
                        if (operateBehaviour.CurrentPart == 0)
                        {
                            status = "HUD_Workers_Doctor_AwaitingPatient";
                        }
                        else
                        {
                            status = "HUD_Workers_Doctor_Operating";
                            progress = operateBehaviour.PercentProgress;
                        }
                    }
                    else if (actor.CurrentBehaviour is AIBehaviourLeaveEnterHolder)
                    {
                        // Counts as heading to rest only when a rest marker is set, no operations
                        // remain before rest, and energy is below full.
                        bool operationCountThresholdReached = actor.GetParam("restMarkerSet") > 0 && (int)actor.GetParam("operationsTillRest") == 0;

                        if (actor.EnergyPercentage < 1 && operationCountThresholdReached)
                            status = "HUD_Workers_Doctor_MovingToRest";
                        else
                            status = "HUD_Workers_MovingToBuilding";
                    }
                    else if (actor.CurrentBehaviour is AIBehaviourRestingPlaceLoop)
                    {
                        status = "HUD_Workers_Doctor_Resting";
                        // Maps scaled energy from -10..10 onto 0..1: scaled energy 0 gives (0 +
                        // 10) / 20 = 0.5, and 10 gives 1.
                        progress = ((actor.Energy / (float)Actor.STAT_RESOLUTION) + 10f) / 20f;
                    }
                    else
                    {
                        status = "HUD_Workers_Idle";
                    }
                }
                else if (actor.IsJob("scout"))
                {
                    // The scout helper writes the status text directly, so the localized lookup
                    // below is skipped whenever it wrote something; progress comes from a scout or
                    // scouting-location behaviour if one is current.
                    HUDScoutingScoutView.SetScoutStateText(actor, null, statusText, true);

                    AIBehaviourScout scoutBehaviour = actor.GetCurrentBehaviour<AIBehaviourScout>();

                    if (scoutBehaviour != null)
                    {
                        progress = scoutBehaviour.Progress;
                    }
                    else
                    {
                        AIBehaviourScoutingLocation locationBehaviour = actor.GetCurrentBehaviour<AIBehaviourScoutingLocation>();

                        if (locationBehaviour != null)
                            progress = locationBehaviour.Progress;
                    }
                }
            }

            // The key is looked up only if no branch has already written the text.
            if (string.IsNullOrEmpty(statusText.text))
                statusText.SetText(GameData.Lang[status]);

            // Splits the -1 sentinel from real progress: -1 hides the bar, while 0 or above shows
            // it.
            bool state = progress > -.5f;

            // SetActive is called only when the visibility actually changes.
            if (progressBar.activeInHierarchy != state)
                progressBar.SetActive(state);

            progressFill.fillAmount = progress;

            if (additonalStatusText != null)
            {
                // The mirror text follows the main text's visibility and copies its content.
                additonalStatusText.gameObject.SetActive(statusText.gameObject.activeInHierarchy);
                additonalStatusText.SetText(statusText.text);
            }
        }

        private void RefreshAssigmentInformation(AIBehaviourOperate operation)
        {
            // Only refreshes the card when the selected member led the finished or failed
            // operation.
            if (_selected == operation.HeadDoctor)
                memberCard.RefreshAssingInformation(_selected);
        }

        protected override void OnDeactivate()
        {
            scrollView.ClearContents();
            // Clearing the selection also stops the polling in Update.
            _selected = null;
        }

        protected override void OnRefresh()
        {
        }
    }
}
