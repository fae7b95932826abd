/*
 * One group column in the task view: a header and icon derived from the group key and type, plus
 * one pooled worker card per worker. A parallel list of AssignedWorker records holds each worker's
 * prepared and blocked flags. HUDTaskView takes it from the pool and fills it through Initialize
 * or AssingWorkers. It flips flags through ChangePrepareOfWorker as workers move, and
 * RefreshContents redraws the taken markers from them. ResetAssigment returns the cards to the
 * pool before the view returns the element.
 */
using System.Collections.Generic;
using Base;
using Base.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital {
    public class HUDTaskViewElement : CUIWorkersAssignmentHolder, IAutoPoolable {
        [SerializeField]
        private TMP_Text header;
        [SerializeField]
        private Image icon;
        private HUDTaskView parentView;
        /// <summary>
        /// Kept in step with _slots by index: AssingWorkers appends to both in the same iteration,
        /// and RefreshContents reads both with one index. Initialize replaces it with a new list.
        /// </summary>
        private List<AssignedWorker> assignedWorkers;
        /// <summary>
        /// The buttons are found once and cached, since a pooled element is initialized many times.
        /// </summary>
        private HUDButton[] _buttons;
        private const string WORKER_CARD = "HUD_CUI_WorkerSlot";
        private const string WORKER_CARD_MEDIC = "HUD_CUI_WorkerSlotMedics";
        private const string FREE_WORKERS = "HUD_FreeWorkers";
        private const string OPERATING = "HUD_Workers_Doctor_Operating";

        private CUIWorkersAssignmentWorker FirstSlot => this._slots.Count > 0 ? this._slots[0] : (CUIWorkersAssignmentWorker)null;

        public PoolableObject Poolable { get; private set; }

        public void Initialize(
          HUDTaskView mainView,
          string job,
          string assigment,
          List<ActorHuman> workers,
          HUDTaskView.AssignType assignmnentType,
          HUDTaskView.AssignType unitAssignmentType,
          bool includeUnitAssignmentType,
          bool getAssignmentSprite)
        {
            // A fresh list on each Initialize keeps records from a previous use out of this one.
            this.assignedWorkers = new List<AssignedWorker>();
            this.parentView = mainView;
            this.SetTitle(assigment, assignmnentType);
            if (workers != null)
            {
                this.AssingWorkers(workers, assigment, job, unitAssignmentType, includeUnitAssignmentType, getAssignmentSprite);
                // The grid is sized only when workers are given here; otherwise the caller uses
                // RefreshWorkersGrid after adding groups.
                this.SetConstraintCount(workers.Count);
            }
            if (this._buttons == null || this._buttons.Length == 0)
                this._buttons = this.GetComponentsInChildren<HUDButton>(true);
            foreach (HUDButton button in this._buttons)
            {
                button.SetParent((HUDView)mainView);
                button.Initialize();
            }
        }

        public void SetTitle(string assigment, HUDTaskView.AssignType type)
        {
            // The "staff_lodging" key is shown as the free-workers title, and any other key is
            // used as a language key. A building whose id_no_tier matches the key overrides both
            // with that building's name key.
            string buildingsTierId = assigment == "staff_lodging" ? "HUD_FreeWorkers" : assigment;
            string match = GameData.Buildings.GetMatch("id_no_tier", assigment);
            if (!string.IsNullOrEmpty(match))
                buildingsTierId = GameData.Buildings[match].building_name_lockit;
            this.header.SetText(GameData.Lang[buildingsTierId]);
            this.icon.sprite = this.GetIconByAssignmentType(assigment, type);
        }

        /// <summary>
        /// Building and production groups use the key's building icon, and upgrade groups use the
        /// engineering_depot icon. Unit-type groups use the key's unit icon; any other type gets no
        /// icon.
        /// </summary>
        private Sprite GetIconByAssignmentType(string assigment, HUDTaskView.AssignType type)
        {
            switch (type)
            {
                case HUDTaskView.AssignType.building:
                case HUDTaskView.AssignType.production:
                    return (Sprite)ScriptableSingleton<IconContainer>.Instance.FindBuildingIcon(assigment);
                case HUDTaskView.AssignType.upgrade:
                    return (Sprite)ScriptableSingleton<IconContainer>.Instance.FindBuildingIcon("engineering_depot");
                case HUDTaskView.AssignType.unitType:
                    return ScriptableSingleton<IconContainer>.Instance.FindUnitIcon(assigment);
                default:
                    return (Sprite)null;
            }
        }

        public void AssingWorkers(
          List<ActorHuman> workers,
          string building,
          string job,
          HUDTaskView.AssignType type,
          bool includeAssigmentType,
          bool getAssignmentSprite)
        {
            foreach (ActorHuman actorHuman in workers)
            {
                // Medics get the medic card prefab; all others get the standard worker slot.
                CUIWorkersAssignmentWorker workerCard = ObjectPool.GetFromPool(actorHuman.IsJob("medic") ? HUDTaskViewElement.WORKER_CARD_MEDIC : "HUD_CUI_WorkerSlot").GetComponent<CUIWorkersAssignmentWorker>();
                // The card shows the group's icon only when getAssignmentSprite is set.
                this.parentView.PrepareWorkerCard(workerCard, actorHuman, this.slotsParent, includeAssigmentType, getAssignmentSprite ? this.GetIconByAssignmentType(building, type) : null);
                this._slots.Add(workerCard);
                List<AssignedWorker> assignedList = this.assignedWorkers;
                AssignedWorker assignedWorker;
                assignedWorker = new AssignedWorker();
                assignedWorker.assigment = building;
                assignedWorker.isPrepared = false;
                bool isWorkerBlocked;
                // A worker is blocked when completely exhausted, or when a doctor lacks the
                // RestingPlaceLoop behaviour. Any such doctor is blocked even if not exhausted.
                if (actorHuman.HasState("completely_exhausted") || actorHuman.IsJob("doctor") && !actorHuman.HasBehaviourOfType(BehaviourType.RestingPlaceLoop, true))
                    isWorkerBlocked = true;
                else
                    isWorkerBlocked = false;
                assignedWorker.isBlocked = isWorkerBlocked;
                assignedWorker.worker = actorHuman;
                assignedList.Add(assignedWorker);
            }
        }

        /// <summary>
        /// Sizes the grid from the number of records, used after several groups were added without
        /// Initialize.
        /// </summary>
        public void RefreshWorkersGrid() => this.SetConstraintCount(this.assignedWorkers.Count);

        public void ResetAssigment()
        {
            foreach (CUIWorkersAssignmentWorker slot in this._slots)
            {
                // Turns back on the tooltip that HUDTaskView.PrepareWorkerCard turned off, before
                // the card goes back to the pool.
                TooltipComponent tooltip = slot.Poolable.GetComponent<TooltipComponent>();
                if ((Object)tooltip != (Object)null)
                    tooltip.enabled = true;
                ObjectPool.ReturnToPool((IAutoPoolable)slot);
            }
            this._slots.Clear();
        }

        /// <summary>
        /// Without checkPrepare, true for any member. With it, true only for a member that is
        /// prepared or blocked. A non-member gives false either way.
        /// </summary>
        public bool HasAssignedWorker(ActorHuman human, bool checkPrepare = false)
        {
            foreach (AssignedWorker assignedWorker in this.assignedWorkers)
            {
                if ((Object)assignedWorker.worker == (Object)human)
                    return !checkPrepare || assignedWorker.isPrepared || assignedWorker.isBlocked;
            }
            return false;
        }

        /// <summary>
        /// First card not marked taken, or null when every card is taken.
        /// </summary>
        public CUIWorkersAssignmentWorker GetFirstAvailableWorkerSlot()
        {
            foreach (CUIWorkersAssignmentWorker slot in this._slots)
            {
                if (!slot.IsTaken)
                    return slot;
            }
            return (CUIWorkersAssignmentWorker)null;
        }

        public void AssignPoolable(PoolableObject poolable) => this.Poolable = poolable;

        public override void RefreshContents()
        {
            for (int index = 0; index < this._slots.Count; ++index)
            {
                int preparedOrBlocked;
                // A slot shows as taken when its worker is prepared or blocked. A doctor with the
                // Operate behaviour also gets the operating marker text.
                if (!this.assignedWorkers[index].isPrepared)
                    preparedOrBlocked = this.assignedWorkers[index].isBlocked ? 1 : 0;
                else
                    preparedOrBlocked = 1;
                bool isPrepared = preparedOrBlocked != 0;
                string markerKey = "";
                if (this.assignedWorkers[index].worker.IsJob("doctor") && this.assignedWorkers[index].worker.HasBehaviourOfType(BehaviourType.Operate, true))
                    markerKey = "HUD_Workers_Doctor_Operating";
                this._slots[index].ToggleTakenMarker(isPrepared, !string.IsNullOrEmpty(markerKey), markerKey);
            }
        }

        public override void RefreshDetails()
        {
        }

        public void ChangePrepareOfWorker(ActorHuman worker, bool isPrepared)
        {
            for (int index = 0; index < this.assignedWorkers.Count; ++index)
            {
                if ((Object)this.assignedWorkers[index].worker == (Object)worker)
                {
                    // AssignedWorker is a struct, so the list holds copies: the record is read,
                    // changed and stored back at the same index.
                    AssignedWorker assignedWorker = this.assignedWorkers[index];
                    assignedWorker.isPrepared = isPrepared;
                    this.assignedWorkers[index] = assignedWorker;
                    break;
                }
            }
        }

        /// <summary>
        /// Delegates to the view, which acts on its own selected card rather than on the worker
        /// passed here.
        /// </summary>
        public void TryUnprepareWorker(ActorHuman worker) => this.parentView.UnprepareWorker();

        /// <summary>
        /// Per-worker state for one card: the group key it came from, whether it was moved to the
        /// prepared panel, and whether it is barred from being prepared.
        /// </summary>
        public struct AssignedWorker
        {
            public ActorHuman worker;
            public bool isPrepared;
            public bool isBlocked;
            public string assigment;
        }
    }
}
