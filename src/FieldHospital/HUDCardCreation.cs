/*
 * Card for one producible resource in a production building. It shows the icon, stock against
 * capacity, work state, progress and per-input usage, and has a picker that sets how many
 * engineers work on the resource. AssignResource subscribes to language and picker events and
 * draws the card, and Deactivate removes those subscriptions. Update polls the building behaviour
 * every frame. A changed state key or falling progress triggers a full RefreshVisuals, while
 * rising progress only runs RefreshProgress. Picker changes add or remove workers through the
 * behaviour and then redraw the card.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Base;

namespace FieldHospital
{
    using TMPro;
    using System.Collections.Generic;

    //================================================================================================================//

    public class HUDCardCreation : HUDCard
    {
        [SerializeField] private GameObject selectedParent;
        [SerializeField] private TMP_Text workState;
        [SerializeField] private TMP_Text currentResourceCount;
        [SerializeField] private TMP_Text workersCounter;
       [SerializeField] private HUDDoublePicker doublePicker;
       [SerializeField] private TMP_Text workersAvailableLabel;

        [SerializeField] private HUDResourceProductionItem productionInfo;
        [SerializeField] private List<HUDResourceProductionItem> usageInfo;

        public override object Context => Resource;
        public string Resource { get; private set; }

        private HUDCreationSubview CreationParent => CardParent as HUDCreationSubview;

        private string _lastWorkInfo;
        private float _lastWorkProgress;

        private string _lastLanguage;

        /// <summary>
        /// One-character buffer for the assigned worker count shown in workersCounter.
        /// </summary>
        private System.Text.StringBuilder _builder = new System.Text.StringBuilder("0", 1);
        /// <summary>
        /// Fixed "0000/0000" layout: the stock count is written into positions 0-3 and the capacity
        /// into 5-8, so the slash at 4 stays put.
        /// </summary>
        private System.Text.StringBuilder _builderResourceCount = new System.Text.StringBuilder("0000/0000", 9);
        /// <summary>
        /// Rebuilt from the localized HUD_AvailableWorkers text when the language changes;
        /// _markerFreeSlots holds the index of its "%v" marker.
        /// </summary>
        private System.Text.StringBuilder _builderAvailableWorkers;

        private int _markerFreeSlots;
        private int _assignedWorkers;

        public void AssignResource(string resource)
        {
            // Must run before RefreshVisuals, because RefreshAvailableWorkersText writes into
            // _builderAvailableWorkers, which is created here.
            RefreshBuildersIfNeeded();
            // Removing before adding leaves exactly one subscription if the card is assigned again
            // without being deactivated.
            Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;
            Base.Events.Generic.OnLanguageChanged += OnLanguageChanged;

            doublePicker.OnValueChanged -= PickedNumberChanged;
            doublePicker.OnValueChanged += PickedNumberChanged;

            Resource = resource;

            doublePicker.ForceInitialize();
            _lastWorkInfo = "";

            var behaviour = CreationParent.Behaviour;
            RefreshVisuals(); 
            selectedParent.SetActive(true);
            doublePicker.Activate();
            RefreshVisuals();
        }

 

        public override void Deactivate()
        {
            base.Deactivate();
            selectedParent.SetActive(false);
            doublePicker.Deactivate();
            doublePicker.OnValueChanged -= PickedNumberChanged;

            Base.Events.Generic.OnLanguageChanged -= OnLanguageChanged;
        }

        protected override void OnDispose()
        {
        }

        private void RefreshVisuals()
        {
            PlayerGameAgent player = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;

            cardName.SetText(GameData.Lang[Resource]);
            cardBackground.sprite = IconContainer.FindIcon(GameData.Items[Resource].shop_icon);
            cardIcon.sprite = IconContainer.FindIcon(Resource);
            cardBackground.color = cardBackground.sprite == null ? Color.clear : Color.white;
            cardIcon.color = cardIcon.sprite == null ? Color.clear : Color.white;

            // Resource amounts are cast to int, so fractions are dropped before display.
            int count = (int)player.Resources[Resource];
            int capacity = (int)player.Resources.GetCurrentCap(Resource);

            TextUtility.FillIntToStringBuilder(_builderResourceCount, count, 0, 3);
            TextUtility.FillIntToStringBuilder(_builderResourceCount, capacity, 5, 8);
            currentResourceCount.SetText(_builderResourceCount);

            int assignedWorkers = CreationParent.Behaviour.GetCreationWorkersCount(Resource);
            // Pooled list; it is returned at the end of this method, so no reference to it may be
            // kept.
            List<ActorHuman> availableWorkers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            // Fills the list with engineer-job actors tied to engineering_depot, and the list size
            // is used as the number of free workers.
            player.Actors.GetAllActorsWithJobInBuilding("engineer", ref availableWorkers, "engineering_depot", true);
            int freeWorkers = availableWorkers.Count;
            // The picker's upper bound is the assigned count plus whichever is smaller, free slots
            // or free engineers. For example, 2 assigned, 3 slots and 1 free engineer give a limit
            // of 3.
            int availableSlotsForResource = Mathf.Min(CreationParent.Behaviour.GetBuildingAvailableSlotsCount(Resource, true), freeWorkers);
            int overallWorkerLimit = assignedWorkers + availableSlotsForResource;
            doublePicker.SetIntValueRange(overallWorkerLimit, 0, assignedWorkers, true);

            RefreshAvailableWorkersText(freeWorkers);

            RefreshProgress();
            RefreshProductionButtonText();
            ObjectPool.ReturnToGenericPool(availableWorkers);
        }

        private void RefreshAvailableWorkersText(int idleWorkers)
        {
            // Zero or negative free workers show the red no-free-worker text instead of the
            // counter text.
            if (idleWorkers <= 0)
            {
                workersAvailableLabel.color = Color.red;
                workersAvailableLabel.SetText(GameData.Lang["HUD_Production_NoFreeWorker"]);
            }
            else
            {
                workersAvailableLabel.color = Color.white;
                // Writes the count at the "%v" marker position found in RefreshBuildersIfNeeded.
                TextUtility.FillIntToStringBuilder(_builderAvailableWorkers, idleWorkers, _markerFreeSlots, _markerFreeSlots + 1);
                workersAvailableLabel.SetText(_builderAvailableWorkers);
            }
        }

        /// <summary>
        /// Shows the production speed and, for each input with nonzero usage, usage times speed.
        /// For example, usage 0.5 at speed 2 shows 1. Zero-usage keys are removed from the
        /// collection returned by GetCreationUsage before display.
        /// </summary>
        private void RefreshUsageAndItemProductionUI(string workInfo)
        {
            float speed = CreationParent.Behaviour.GetCreationSpeed(Resource, true);
            var sourceUsage = CreationParent.Behaviour.GetCreationUsage(Resource);

            // Keys are gathered first because a collection cannot be changed while it is being
            // enumerated.
            List<string> removal = ObjectPool.GetFromGenericPool<List<string>>();

            foreach (var process in sourceUsage)
            {
                if (process.Value == 0)
                    removal.Add(process.Key);
            }

            foreach (var remove in removal)
            {
                sourceUsage.Remove(remove);
            }

            productionInfo.UpdateItemKey(Resource);
            productionInfo.UpdateItemValue(speed);
            int i = 0;
            // Needs usageInfo to have at least as many rows as there are nonzero inputs.
            foreach (var process in sourceUsage)
            {
                usageInfo[i].gameObject.SetActive(true);
                usageInfo[i].UpdateItemKey(process.Key);
                usageInfo[i].UpdateItemValue((float)process.Value * speed);
                i++;
            }

            // Rows after the last one used are hidden so entries from an earlier draw don't stay
            // visible.
            for (int j = i; j < usageInfo.Count; j++)
            {
                usageInfo[j].gameObject.SetActive(false);
            }
        ObjectPool.ReturnToGenericPool(removal);
        }

        protected override void OnInputPerformed(string id)
        {

        }

        public override void OnNavigate(Vector2 delta, bool dPad)
        {
            base.OnNavigate(delta, dPad);
            // Only horizontal d-pad input moves the picker, and it passes whether the push was to
            // the right.
            if(!dPad)
                return;
            if (!IsInputHorizontal(delta))
                return;
           doublePicker.ChangeInput(delta.x > 0);
        }

        public override void Select(bool withMouse)
        {
            base.Select(withMouse);
        }

        public override void Deselect()
        {
            base.Deselect();
        }

        public override void DeselectCard()
        {
            base.DeselectCard();
        }

        protected override void Update()
        {
            base.Update();
            string workState = CreationParent.Behaviour.GetCreationStateKey(Resource);
            float workProgress = CreationParent.Behaviour.GetCreationProgress(Resource);

            // A new state key or progress going backwards forces a full redraw, while progress
            // moving forward only updates the progress parts.
            if (_lastWorkInfo != workState || _lastWorkProgress > workProgress)
            {
                RefreshVisuals();
            }
            else if (workProgress > _lastWorkProgress)
            {
                RefreshProgress();
            }
        }

        private void RefreshProgress()
        {
            var behaviour = CreationParent.Behaviour;
            string workState = behaviour.GetCreationStateKey(Resource);
            this.workState.text = GameData.Lang[workState];
            RefreshUsageAndItemProductionUI(workState);
            // Stored so Update can tell forward progress from a drop.
            _lastWorkProgress = behaviour.GetCreationProgress(Resource);
            SetProgress(_lastWorkProgress);
            TextUtility.FillIntToStringBuilder(_builder, behaviour.GetCreationWorkersCount(Resource));
            workersCounter.SetText(_builder);

            _lastWorkInfo = workState;
        }

        public void PickedNumberChanged()
        {
            // The picked index is the wanted worker count, and the difference is applied one
            // worker at a time. For example, picking 4 with 1 assigned calls AddWorkerToCreation
            // three times.
            int pickedWorkers = doublePicker.GetPickedIndex();
            _assignedWorkers = CreationParent.Behaviour.GetCreationWorkersCount(Resource);

            if (pickedWorkers > _assignedWorkers)
            {
                for (int i = 0; i < pickedWorkers - _assignedWorkers; i++)
                {
                    CreationParent.Behaviour.AddWorkerToCreation(Resource);
                }
            }
            else if (pickedWorkers < _assignedWorkers)
            {
                for (int i = 0; i < _assignedWorkers - pickedWorkers; i++)
                {
                    CreationParent.Behaviour.RemoveWorkerFromCreation(Resource);
                }
            }
            
            // Redraws so the picker range, counters and start/stop text match the new worker
            // count.
            RefreshVisuals();
        }

        /// <summary>
        /// Orders creation cards by the numeric item ID of their resource; against any other card
        /// type it returns true.
        /// </summary>
        protected override bool ShouldBeBefore(HUDCard other)
        {
            var otherCard = other as HUDCardCreation;
            if (otherCard == null)
                return true; // not my problem
            return GameData.Items.GetNumberIDOf(Resource) < GameData.Items.GetNumberIDOf(otherCard.Resource);
        }

        private void OnLanguageChanged()
        {
            RefreshBuildersIfNeeded();

            RefreshProductionButtonText();
        }

        private void RefreshBuildersIfNeeded()
        {
            // _lastLanguage starts null, so the first call always builds the text unless the
            // current language is also null.
            if (GameData.CurrentLanguage == _lastLanguage)
                return;
            
            _lastLanguage = GameData.CurrentLanguage;
            var source = GameData.Lang["HUD_AvailableWorkers"];
            // IndexOf gives -1 when the localized text has no "%v".
            _markerFreeSlots = source.IndexOf("%v");
            _builderAvailableWorkers = new System.Text.StringBuilder(source, source.Length);
        }

        private void RefreshProductionButtonText()
        {
            // The shared control shows Stop while any worker is assigned to this resource, and
            // Start otherwise.
            string loc = CreationParent.Behaviour.GetCreationWorkersCount(Resource) > 0
                ? "HUD_Production_Stop"
                : "HUD_Production_Start";
            CreationParent.SetCreationControlText(loc);
        }
    }
}
