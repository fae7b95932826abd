/*
 * Scroll-list row for one deceased record, showing name, job, date of death, cause and a burial
 * status. Every frame it re-reads the record from the graveyard side data and derives one of four
 * states. Only the in-progress state swaps to the second state object, which has a progress
 * slider. Selecting the row sends the record and its status text key to the owning records view's
 * profile panel.
 */
using UnityEngine;
using Base;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace FieldHospital
{
    public class HUDGraveyardDeceasedElement : HUDScrollElement
    {
        [SerializeField]
        private TMP_Text nameText;
        [SerializeField]
        private TMP_Text job;
        [SerializeField]
        private TMP_Text timeOfDeath;
        [SerializeField]
        private TMP_Text causeOfDeath;
        [SerializeField]
        private GameObject[] states;
        [SerializeField]
        private TMP_Text stateText;
        [SerializeField]
        private Slider currentStateProgress;

        private Deceased _deceased;
        private State _lastState;

        /// <summary>
        /// Requires the parent view to be a HUDGraveyardRecordsView. RefreshState and OnSelect both
        /// depend on it.
        /// </summary>
        public HUDGraveyardRecordsView RecordsView => Controllable.ParentView as HUDGraveyardRecordsView;

        public void AssignDeceased(Deceased deceased)
        {
            _deceased = deceased;
            nameText.SetText(deceased.name);

            // Enemy soldiers are labelled with the plain soldier text.
            var job = deceased.job == "enemy_soldier" ? GameData.Lang["soldier"] : GameData.Lang[deceased.job];
            this.job.SetText(job);

            RealTimeUtility.FillDateElaborate(this.timeOfDeath, deceased.timeOfDeath);

            causeOfDeath.SetText(GameData.Lang[deceased.causeOfDeath]);

            // -1 matches no State, so the first RefreshState always writes the status text.
            _lastState = (State)(-1);
            RefreshState();
        }
        private void Update()
        {
            RefreshState();
        }
        public override void Deselect()
        {

        }
        public override void OnAction(string id)
        {
        }

        public override void OnSelect(bool withMouse)
        {
            base.OnSelect(withMouse);
            // Passes the key of the last computed state, so the profile status matches the row.
            RecordsView.RefreshProfile(_deceased, StateLockit(_lastState), true);
        }

        private void RefreshState()
        {
            var graveyardSideData = RecordsView.Graveyard.GetSideData<ActorSideDataGraveyard>();
            // Replaces the local copy with the record the side data returns, so isBuried and
            // awaitsBurial stay current.
            _deceased = graveyardSideData.UpdateDeceasedInfo(_deceased);
            var graveyardManager = RecordsView.Graveyard.GetCurrentBehaviour<AIBehaviourGraveyardLoop>();

            // Buried takes precedence over awaiting. An awaiting body counts as in progress only
            // when it equals the loop's CurrentlyBuried, and is otherwise waiting. A record that
            // is neither buried nor awaiting is outside.
            State newState;
            if (_deceased.isBuried)
                newState = State.Buried;
            else if (_deceased.awaitsBurial)
            {
                if (graveyardSideData.IsDeceasedEqual(_deceased, graveyardManager.CurrentlyBuried))
                    newState = State.BurialInProgress;
                else
                    newState = State.AwaitingBurial;
            }
            else
                newState = State.Outside;

            if (newState == State.BurialInProgress)
            {
                states[0].SetActive(false);
                states[1].SetActive(true);
                // Thousandths scaled to the slider range; for example, 250 becomes 0.25. This
                // updates every frame while the burial is in progress.
                currentStateProgress.value = graveyardManager.PromileProgress * 0.001f;
            }
            else
            {
                states[0].SetActive(true);
                states[1].SetActive(false);
            }

            // The status text is rewritten only when the state changes.
            if (newState == _lastState)
                return;
            _lastState = newState;
            // No status text is written for the in-progress state.
            if (_lastState != State.BurialInProgress)
                stateText.SetText(GameData.Lang[StateLockit(newState)]);
        }

        /// <summary>
        /// Maps a state to its localisation key. Any value other than the first three, including
        /// Buried, yields the buried key.
        /// </summary>
        private static string StateLockit(State state) {
            switch (state)
            {
                case State.Outside: return "HUD_Graveyard_DeadOutside";
                case State.AwaitingBurial: return "HUD_Graveyard_BurialWaiting";
                case State.BurialInProgress: return "HUD_Graveyard_BurialInProgress";
                default: return "HUD_Graveyard_Buried";
            }
        }

        private enum State
        {
            Outside,
            AwaitingBurial,
            BurialInProgress,
            Buried
        }
    }
}
