/*
 * Lets the player send an idle scout to loot a map location. AssignData looks up the looting
 * location. Refresh shows an icon for each resource with a positive amount. Activation lists the
 * idle scouts, and clicking an entry records the chosen scout. AssignLootingLocation then sends
 * that scout along with a tag string naming the location's resources.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDScoutingLootingLocationView : HUDPersonelListSubView
    {
        [SerializeField]
        private TMPro.TMP_Text headerText;
        [SerializeField]
        private Image bgImage;
        [SerializeField]
        private Sprite bgSprite;
        [SerializeField]
        private Image physicalMedicine;
        [SerializeField]
        private Image chemicalMedicine;
        [SerializeField]
        private Image psychologicalMedicine;
        [SerializeField]
        private Image food;
        [SerializeField]
        private Image freight;
        [SerializeField]
        private Image alcohol;
        [SerializeField]
        private string headerKey = "HUD_PossibleResources";
        public ActorHuman ActorHuman { get; private set; }
        private GlobalMapManager.GlobalMapLootingLocation _loot;

        private HUDScoutingView Scouting => SubParent as HUDScoutingView;
        private string _region;
        private string _segment;
        public GlobalMapRegionSegment Segment => GlobalMapManager.FindSegment(_region, _segment);

        protected override bool ViewBlockSelection => false;

        protected override bool AmIAvailableAsSubview => _loot.IsValid;

        /// <summary>
        /// Calls Refresh on every frame in which DayTimeController.Minutes is 0, not just once per
        /// hour.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (DayTimeController.Minutes == 0)
                Refresh();
        }

        public override void Initialize()
        {
            base.Initialize();
            SetCallback(OnButtonClick);
        }

        protected override void OnActivate()
        {
            // Without a scouting behaviour on the parent, the scout list is left as it was.
            if (Scouting.Behaviour == null) return;
            List<ActorHuman> _rosettaIdle = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            // Passes 0 and false where the mission view passes a mission's minScouts and
            // requiresDog.
            Scouting.Behaviour.FetchIdleScouts(ref _rosettaIdle, 0, false);
            AssignPersonel(_rosettaIdle);
            
            
            ScrollView.ForceSelectedElement(0);
            bgImage.sprite = bgSprite;
            // The pooled list is returned only after AssignPersonel has used it.
            ObjectPool.ReturnToGenericPool(_rosettaIdle);
        }

        protected override void OnDeactivate()
        {
        }

        protected override void OnRefresh()
        {
        }

        public void AssignData(string region, string segment)
        {
            _region = region;
            _segment = segment;
            headerText.SetText(GameData.Lang[headerKey]);
            // The header is set before the lookup, so it updates even when no valid loot is found.
            GlobalMapManager.TryFindLootIn(region, segment, out _loot);
            if (!_loot.IsValid) return;
            Refresh();
        }

        public override void Refresh()
        {
            base.Refresh();
            freight.gameObject.SetActive(_loot.freight > 0);
            food.gameObject.SetActive(_loot.food > 0);
            alcohol.gameObject.SetActive(_loot.alcohol > 0);
            physicalMedicine.gameObject.SetActive(_loot.physMed > 0);
            chemicalMedicine.gameObject.SetActive(_loot.chemMed > 0);
            psychologicalMedicine.gameObject.SetActive(_loot.psychMed > 0);
        }

        public void OnButtonClick(HUDScrollElement element)
        {
            HUDScrollElementActor _actorEntry = element as HUDScrollElementActor;
            if (_actorEntry != null) ActorHuman = _actorEntry.Human;
        }

        public void OnCancelClick()
        {
            Scouting.RestoreDefaultView();
            subParent.Deactivate();
        }

        /// <summary>
        /// Tags are added in a fixed order: red, green and blue medicine, then food, freight and
        /// alcohol, each only when its amount is above 0. For example, physMed 3 and food 2 give
        /// "&lt;#Resources_MedRed&gt;&lt;#Resources_food&gt;". If no scout was chosen, nothing is
        /// sent, but the view still closes.
        /// </summary>
        public void AssignLootingLocation()
        {
            string _resourcesTemplate = _loot.physMed > 0 ? "<#Resources_MedRed>" : "";
            _resourcesTemplate += _loot.chemMed > 0 ? "<#Resources_MedGreen>" : "";
            _resourcesTemplate += _loot.psychMed > 0 ? "<#Resources_MedBlue>" : "";
            _resourcesTemplate += _loot.food > 0 ? "<#Resources_food>" : "";
            _resourcesTemplate += _loot.freight > 0 ? "<#Resources_freight>" : "";
            _resourcesTemplate += _loot.alcohol > 0 ? "<#Resources_alcohol>" : "";
            if (ActorHuman != null) GlobalMapManager.SendToLocation(_region, _segment, ActorHuman, _resourcesTemplate);
            // With a gamepad the default view is restored and the parent stays active; otherwise
            // the parent is deactivated.
            if (PlayerAgentBase.GamepadInUse) Scouting.RestoreDefaultView();
            else subParent.Deactivate();
        }
    }
}
