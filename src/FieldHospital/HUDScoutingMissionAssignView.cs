/*
 * Lets the player assign a scout to a scouting mission. AssignMission(string) stores the mission
 * and fills in its name and description. Activation skips to the next subview when the mission is
 * unavailable. Otherwise it lists the idle scouts that meet the mission's minimum scout count and
 * dog requirement, and preselects the first one. Clicking a scout selects it, deselects the other
 * entries and draws the path to the mission. AssignMission() sends the scout, and deactivation
 * hides paths and clears the list.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDScoutingMissionAssignView : HUDPersonelListSubView
    {
        [SerializeField]
        private TextLocalised missionNameText;
        [SerializeField]
        private TextLocalised missionDescriptionText;

        [SerializeField]
        private Image bgImage;
        [SerializeField]
        private Sprite bgSprite;

        private HUDScoutingView Scouting => SubParent as HUDScoutingView;

        public string Mission { get; private set; }
        public Actor Actor { get; set; }

        protected override bool ViewBlockSelection => false;

        /// <summary>
        /// The view is available only when a mission is set and GlobalMapManager still reports it
        /// as available.
        /// </summary>
        protected override bool AmIAvailableAsSubview => !string.IsNullOrEmpty(Mission) && GlobalMapManager.IsMissionAvailable(Mission);

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override void Initialize()
        {
            base.Initialize();
            SetCallback(OnButtonClick);
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // An unavailable mission hands focus to the parent's next subview instead of showing
            // an empty list.
            if (!AmIAvailableAsSubview)
            {
                SubParent.NextSubview();
                return;
            }
            if (Scouting.Behaviour == null) return;
            List<ActorHuman> _rosettaIdle = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
            GlobalMapManager.ScoutingQuest _mission = GlobalMapManager.GetMissionDetails(Mission);
            Scouting.Behaviour.FetchIdleScouts(ref _rosettaIdle, _mission.minScouts, _mission.requiresDog);
            AssignPersonel(_rosettaIdle);
            
            
            ScrollView.ForceSelectedElement(0);
            // The first scout is preselected so AssignMission works without a click. With no
            // eligible scouts, Actor is null and AssignMission returns without doing anything.
            Actor = _rosettaIdle.Count > 0 ? _rosettaIdle[0] : null;

            ObjectPool.ReturnToGenericPool(_rosettaIdle);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            MonoSingleton<GlobalMapManager>.Instance.HidePaths();
            ScrollView.ClearContents(true);
        }

        public void AssignMission()
        {
            if (Actor == null) return;
            Scouting.Behaviour.SendToMission(Mission, Actor);
            Scouting.RestoreDefaultView();
            
            // With a gamepad the parent stays active after the default view is restored.
            if (!PlayerAgentBase.GamepadInUse) subParent.Deactivate();
        }

        public void AssignMission(string mission)
        {
            Mission = mission;
            GlobalMapManager.ScoutingQuest _mission = GlobalMapManager.GetMissionDetails(Mission);
            if (_mission.locKey != null) missionNameText.SetText(_mission.locKey);
            // The parent layout is rebuilt right after the name changes, so its size is correct at
            // once. This happens even when locKey is null.
            LayoutRebuilder.ForceRebuildLayoutImmediate(missionNameText.transform.parent as RectTransform);
            if (_mission.desc != null) missionDescriptionText.SetText(_mission.desc);
            bgImage.sprite = bgSprite;
        }

        public void OnButtonClick(HUDScrollElement element)
        {
            HUDScrollElementActor _actorEntry = element as HUDScrollElementActor;
            if (_actorEntry == null) return;
            Actor = _actorEntry.Actor;
            foreach (HUDScrollElement rosetta in ScrollView.Elements)
            {
                if (rosetta != _actorEntry) (rosetta as HUDScoutingActorEntry)?.OnDeselect();
            }

            TogglePath();
        }

        /// <summary>
        /// Requires Actor to be set. Any previous path is hidden first. The new path starts at the
        /// scout's current segment, or at the root segment when the scout has none, and ends at the
        /// mission's segment.
        /// </summary>
        public void TogglePath()
        {
            GlobalMapManager.Instance.HidePaths();
            ActorSideDataScout actorSideDataScout = Actor.GetSideData<ActorSideDataScout>();
            GlobalMapManager.ScoutingQuest _mission = GlobalMapManager.GetMissionDetails(Mission);
            GlobalMapRegionSegment _segment = GlobalMapManager.FindSegment(_mission.region, _mission.segment);
            GlobalMapManager.Instance.ShowPath(
                actorSideDataScout.CurrentSegment ? actorSideDataScout.CurrentSegment : GlobalMapManager.RootSegment,
                _segment);
        }

        public void OnCancelClick()
        {
            Scouting.RestoreDefaultView();
            (PlayersManager.GetPlayerAgent(0) as PlayerHuman)?.Selection.ClearSelection();
            subParent.Deactivate();
        }

        /// <summary>
        /// After a language change, each scout entry re-renders its state text.
        /// </summary>
        protected override void OnLanguageRefresh()
        {
            foreach (HUDScrollElement _element in ScrollView.Elements)
                (_element as HUDScoutingActorEntry)?.RefreshState();
        }
    }
}
