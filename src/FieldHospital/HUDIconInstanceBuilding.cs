/*
 * HUD icon for a building. It shows the building's name, an occupancy counter with a colour-coded
 * outline, small icons for on-shift workers who are exhausted, and a warning marker. Initialize
 * subscribes to many global game events, and DisposeInner removes every one of them. Most handlers
 * only set flags, which Update processes once per frame, so a burst of events causes a single
 * rebuild. The first personnel refresh is held back until the building reports a non-empty Type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using static Base.GameData;

namespace FieldHospital
{
    public class HUDIconInstanceBuilding : HUDIconInstance
    {
        [Serializable]
        public struct StateIcon
        {
            public string job;

            public Sprite sprite;
        }

        [SerializeField]
        private TMP_Text buildingName;

        [SerializeField]
        private TMP_Text slotsCounter;

        /// <summary>
        /// Job filter used both when counting occupants and when reading the available slot count.
        /// holderJobToIgnore names occupants whose count is subtracted from the displayed number.
        /// </summary>
        [SerializeField]
        private string holderJobToConsider;

        [SerializeField]
        private string holderJobToIgnore;

        [SerializeField]
        private bool countOnlyUnhealthyOrRehab;

        [SerializeField]
        [EnumMask]
        private SlotType holderTypeToConsider;

        /// <summary>
        /// When left as None, MaxCount falls back to holderTypeToConsider.
        /// </summary>
        [SerializeField]
        [EnumMask]
        private SlotType holderTypeToConsiderMax;

        [SerializeField]
        private Image outline;

        [SerializeField]
        private RectTransform iconStatesHolder;

        [SerializeField]
        private StateIcon[] iconStates;

        [SerializeField]
        private GameObject warningMarker;

        /// <summary>
        /// Stays Color.clear when there is no slotsCounter. SetCounterText then skips the
        /// red/normal switching.
        /// </summary>
        private Color orginalCounterColor;

        private StringBuilder _builder;

        private StringBuilder _builderSolo;

        private bool _rebuildQueued;

        private bool _shouldRefreshPersonelState;

        private bool waitingForBuildingType;

        private string tiredState;

        private string collapsedState;

        private List<HUDIconPersonelState> personelIcons;

        private const string STATE_ICON = "HUD_PersonelStateIcon";

        protected ActorBuilding Building => Parent as ActorBuilding;

        /// <summary>
        /// Recomputed from the holder on every read, and 0 when there is no building. A value of 0
        /// makes the counter show a bare count instead of "count/max".
        /// </summary>
        protected virtual int MaxCount
        {
            get
            {
                SlotType slotType = holderTypeToConsiderMax;
                if (slotType == SlotType.None)
                {
                    slotType = holderTypeToConsider;
                }
                if (!(Building != null))
                {
                    return 0;
                }
                return Building.Holder.GetAvailableSlotsCount(holderJobToConsider, false, slotType, 0, true);
            }
        }

        protected virtual bool EnableCounterColors => true;

        private void Awake()
        {
            if ((bool)slotsCounter)
            {
                orginalCounterColor = slotsCounter.color;
            }
            personelIcons = new List<HUDIconPersonelState>();
        }

        /// <summary>
        /// The builders are allocated once per pooled object with fixed templates, whose characters
        /// are later overwritten in place.
        /// </summary>
        public override void AssignPoolable(PoolableObject poolable)
        {
            base.AssignPoolable(poolable);
            _builder = new StringBuilder(5);
            _builder.Append("99/99");
            _builderSolo = new StringBuilder(3);
            _builderSolo.Append("999");
        }

        /// <summary>
        /// Every subscription here has a matching removal in DisposeInner. Otherwise a pooled icon
        /// would keep reacting to events for its old building.
        /// </summary>
        public override void Initialize(HUDIcons manager, IHUDIcon parent)
        {
            base.Initialize(manager, parent);
            RefreshText();
            Base.Events.Generic.OnLanguageChanged += RefreshText;
            Events.Gameplay.Wounded.OnFateDecided += RefreshByBuilding;
            Events.Building.Upgrade.OnFinish += RefreshAfterUpgrade;
            Base.Events.Generic.Cinematics.OnCinematicEnded += OnCinematicEnd;
            Events.Actors.States.OnStateAdded += OnActorStateChange;
            Events.Actors.States.OnStateRemoved += OnActorStateChange;
            Events.Actors.States.OnShiftChanged += OnShiftChanged;
            Events.Actors.States.OnShiftEnded += OnShiftChanged;
            Events.Actors.States.OnShiftStarted += OnShiftChanged;
            Events.ActorsHolder.OnEnter += OnActorHolderChange;
            Events.ActorsHolder.OnLeave += OnActorHolderChange;
            Events.Actors.States.OnAssignToBuilding += OnActorChangeAssignment;
            Events.Actors.States.OnRemoveFromBuilding += OnActorChangeAssignment;
            Base.Events.Generic.OnOptionsChanged += OnOptionChange;
            Events.Player.State.OnMetaParamChange += OnParamChange;
            waitingForBuildingType = true;
            tiredState = "very_exhausted";
            collapsedState = "completely_exhausted";
        }

        protected override void DisposeInner()
        {
            base.DisposeInner();
            Base.Events.Generic.OnLanguageChanged -= RefreshText;
            Events.Gameplay.Wounded.OnFateDecided -= RefreshByBuilding;
            Events.Building.Upgrade.OnFinish -= RefreshAfterUpgrade;
            Base.Events.Generic.Cinematics.OnCinematicEnded -= OnCinematicEnd;
            Events.Actors.States.OnStateAdded -= OnActorStateChange;
            Events.Actors.States.OnStateRemoved -= OnActorStateChange;
            Events.Actors.States.OnShiftChanged -= OnShiftChanged;
            Events.Actors.States.OnShiftEnded -= OnShiftChanged;
            Events.Actors.States.OnShiftStarted -= OnShiftChanged;
            Events.ActorsHolder.OnEnter -= OnActorHolderChange;
            Events.ActorsHolder.OnLeave -= OnActorHolderChange;
            Events.Actors.States.OnAssignToBuilding -= OnActorChangeAssignment;
            Events.Actors.States.OnRemoveFromBuilding -= OnActorChangeAssignment;
            Base.Events.Generic.OnOptionsChanged -= OnOptionChange;
            Events.Player.State.OnMetaParamChange -= OnParamChange;
        }

        /// <summary>
        /// The deferred first refresh, the event-driven refresh and the queued name rebuild each
        /// run at most once per frame.
        /// </summary>
        private void Update()
        {
            if (waitingForBuildingType && Building != null && !string.IsNullOrEmpty(Building.Type))
            {
                waitingForBuildingType = false;
                RefreshPersonelState();
            }
            if (_shouldRefreshPersonelState)
            {
                _shouldRefreshPersonelState = false;
                RefreshPersonelState();
            }
            if (_rebuildQueued)
            {
                RefreshText();
                _rebuildQueued = false;
            }
        }

        private void RefreshByBuilding(string building)
        {
            Refresh();
        }

        public override void Refresh()
        {
            base.Refresh();
            OnRefresh();
        }

        private void OnCinematicEnd(VideoPlayer video)
        {
            _rebuildQueued = true;
        }

        /// <summary>
        /// Workers may be assigned to an item key rather than a building type. In that case the
        /// item's related_building is compared with this building. A worker without worker side
        /// data never matches.
        /// </summary>
        private bool CheckBuilding(ActorHuman human)
        {
            ActorSideDataWorker sideData = human.GetSideData<ActorSideDataWorker>();
            if (sideData == null)
            {
                return false;
            }
            string type = sideData.AssignedBuildingType;
            if (Items.HasKey(sideData.AssignedBuildingType))
            {
                type = Items[sideData.AssignedBuildingType].related_building;
            }
            if (!Building.IsType(type))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only the two exhaustion states matter, and only for non-soldier, non-civilian humans
        /// assigned to this building.
        /// </summary>
        private void OnActorStateChange(string state, Actor actor)
        {
            if ((state == tiredState || state == collapsedState) && actor is ActorHuman actorHuman && !actorHuman.IsJob("soldier") && CheckBuilding(actorHuman) && !actorHuman.ConsideredCivilian)
            {
                _shouldRefreshPersonelState = true;
            }
        }

        private void OnShiftChanged(Actor actor)
        {
            if (actor is ActorHuman actorHuman && !actorHuman.IsJob("soldier") && CheckBuilding(actorHuman) && !actorHuman.ConsideredCivilian)
            {
                _shouldRefreshPersonelState = true;
            }
        }

        private void OnActorHolderChange(ActorHolder holder, ActorHuman human)
        {
            OnHolderChange(holder, human);
        }

        /// <summary>
        /// Flags a refresh only when the holder is this building's own and the human is already
        /// exhausted.
        /// </summary>
        public virtual void OnHolderChange(ActorHolder holder, ActorHuman human)
        {
            if (!human.IsJob("soldier") && !(holder != Building.Holder) && (human.HasState(tiredState) || human.HasState(collapsedState)) && !human.ConsideredCivilian)
            {
                _shouldRefreshPersonelState = true;
            }
        }

        private void OnActorChangeAssignment(ActorHuman human, string assignment)
        {
            string type = assignment;
            if (Items.HasKey(assignment))
            {
                type = Items[assignment].related_building;
            }
            if (Building.IsType(type) && !human.ConsideredCivilian && !human.IsJob("soldier"))
            {
                _shouldRefreshPersonelState = true;
            }
        }

        /// <summary>
        /// The Tutorials option and the buildingWarnings metadata both decide whether the warning
        /// marker may show.
        /// </summary>
        private void OnOptionChange(string key)
        {
            if (key == "Tutorials")
            {
                _shouldRefreshPersonelState = true;
            }
        }

        private void OnParamChange(string value)
        {
            if (value == "buildingWarnings")
            {
                _shouldRefreshPersonelState = true;
            }
        }

        /// <summary>
        /// Staff lodging never shows the warning and returns before touching existing state icons.
        /// Otherwise all icons go back to the pool and are rebuilt for each unit cell of the
        /// building type. On-shift non-doctors with the tired state get an icon; if they lack it,
        /// the collapsed state gets a collapsed icon; everyone else counts as ready. Tired is
        /// checked first.
        /// </summary>
        private void RefreshPersonelState()
        {
            if (Building.IsType("staff_lodging"))
            {
                warningMarker.SetActive(false);
                return;
            }
            PlayerGameAgent playerGameAgent = PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            if (playerGameAgent == null)
            {
                return;
            }
            for (int iconIndex = personelIcons.Count - 1; iconIndex >= 0; iconIndex--)
            {
                ObjectPool.ReturnToPool(personelIcons[iconIndex]);
            }
            personelIcons.Clear();
            bool showWarning = false;
            string[] unit_id_cell = Buildings[Building.Type].unit_id_cell;
            foreach (string unitID in unit_id_cell)
            {
                List<ActorHuman> assignedWorkers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
                List<ActorHuman> readyWorkers = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
                playerGameAgent.Actors.GetAllActorsAssignedToBuilding(ref assignedWorkers, Building.TypeNoTier, unitID);
                foreach (ActorHuman worker in assignedWorkers)
                {
                    ActorSideDataWorker sideData = worker.GetSideData<ActorSideDataWorker>();
                    if (!(sideData == null) && sideData.IsOnShift() && !worker.IsJob("doctor"))
                    {
                        if (worker.HasState(tiredState))
                        {
                            MakeStateIcon(worker, isCollapsed: false);
                        }
                        else if (worker.HasState(collapsedState))
                        {
                            MakeStateIcon(worker, isCollapsed: true);
                        }
                        else
                        {
                            readyWorkers.Add(worker);
                        }
                    }
                }
                // The warning is allowed when tutorials are off or the player's buildingWarnings
                // metadata equals 1. It requires the building type's warning_icon_int to be 1, and
                // it turns on when any cell has no ready worker. Once on, it stays on for the
                // remaining cells.
                if (!GameOptions.GetBoolOption("Tutorials") || playerGameAgent.Metadata["buildingWarnings"] == 1)
                {
                    if (!showWarning && Buildings[Building.Type].warning_icon_int == 1)
                    {
                        showWarning = readyWorkers.Count <= 0;
                    }
                }
                ObjectPool.ReturnToGenericPool(assignedWorkers);
                ObjectPool.ReturnToGenericPool(readyWorkers);
            }
            warningMarker.SetActive(showWarning);
            // Forces the holder's layout to update immediately, so the new icons are positioned
            // this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(iconStatesHolder);
        }

        private void MakeStateIcon(ActorHuman human, bool isCollapsed)
        {
            HUDIconPersonelState personelIcon = ObjectPool.GetFromPool("HUD_PersonelStateIcon").GetComponent<HUDIconPersonelState>();
            personelIcon.Initialize(GetSpriteByJob(human.JobNoTier), isCollapsed);
            personelIcon.transform.SetParent(iconStatesHolder);
            personelIcon.transform.LocalReset();
            personelIcons.Add(personelIcon);
        }

        /// <summary>
        /// Returns the sprite of the first entry whose job IsJobCompatible reports as compatible,
        /// or null when none match.
        /// </summary>
        private Sprite GetSpriteByJob(string job)
        {
            StateIcon[] icons = iconStates;
            for (int i = 0; i < icons.Length; i++)
            {
                StateIcon stateIcon = icons[i];
                if (ActorMovable.IsJobCompatible(job, stateIcon.job))
                {
                    return stateIcon.sprite;
                }
            }
            return null;
        }

        protected virtual void OnRefresh()
        {
            if (!(slotsCounter == null))
            {
                RefreshCounter();
            }
        }

        /// <summary>
        /// The outline uses totalInside before the ignored occupants are subtracted. For example, 7
        /// inside with 2 ignored and a maximum of 10 shows "5/10" on the counter, but the outline
        /// colour is judged at a ratio of 0.7.
        /// </summary>
        protected virtual void RefreshCounter()
        {
            int totalInside = Building.Holder.CountActorsInside(holderJobToConsider, holderTypeToConsider, false, "", 0f, countOnlyUnhealthyOrRehab) + GetAdditionalCount();
            int ignoredCount = (string.IsNullOrEmpty(holderJobToIgnore) ? 0 : Building.Holder.CountActorsInside(holderJobToIgnore, holderTypeToConsider));
            SetCounterText(totalInside - ignoredCount);
            if (outline != null)
            {
                outline.color = EvaluateColor(totalInside, MaxCount);
            }
        }

        /// <summary>
        /// With colours enabled, the text turns red above MaxCount and reverts otherwise. With them
        /// disabled, it is reset to the stored colour. In the paired format, the count fills
        /// positions 0–1 and the maximum fills 3–4 of "99/99".
        /// </summary>
        protected void SetCounterText(int countInside)
        {
            if (EnableCounterColors)
            {
                if (orginalCounterColor != Color.clear)
                {
                    if (countInside > MaxCount)
                    {
                        slotsCounter.color = Color.red;
                    }
                    else if (slotsCounter.color != orginalCounterColor)
                    {
                        slotsCounter.color = orginalCounterColor;
                    }
                }
            }
            else
            {
                slotsCounter.color = orginalCounterColor;
            }
            StringBuilder builder = ((MaxCount > 0) ? _builder : _builderSolo);
            if (MaxCount > 0)
            {
                TextUtility.FillIntToStringBuilder(builder, countInside, 0, 1);
                TextUtility.FillIntToStringBuilder(builder, MaxCount, 3, 4);
            }
            else
            {
                TextUtility.FillIntToStringBuilder(builder, countInside);
            }
            slotsCounter.SetText(builder);
        }

        protected virtual int GetAdditionalCount()
        {
            return 0;
        }

        /// <summary>
        /// The building's ToString is the displayed name. The parent layout is rebuilt so it
        /// resizes to the new text, for example after a language change or at the end of a
        /// cinematic.
        /// </summary>
        protected virtual void RefreshText()
        {
            buildingName.text = Building.ToString();
            LayoutRebuilder.ForceRebuildLayoutImmediate(buildingName.transform.parent as UnityEngine.RectTransform);
        }

        /// <summary>
        /// Refreshes only when this building's tierless type appears in the upgrade's
        /// related_buildings.
        /// </summary>
        private void RefreshAfterUpgrade(BuildingRoom room, string upgradeId)
        {
            if ((bool)Building && Upgrades[upgradeId].related_buildings.IndexOf(Building.TypeNoTier) > -1)
            {
                Refresh();
            }
        }

        /// <summary>
        /// The fill ratio picks a colour id by band: (0, 0.3] gives 4, (0.3, 0.5] gives 3, (0.5,
        /// 0.75] gives 2, (0.75, 0.9] gives 1, above 0.9 gives 0, and anything else gives clear.
        /// Ratios in (0, 1] are then blended halfway toward white, and alpha is set to the ratio.
        /// So 3 of 10 gives a whitened id 4 at alpha 0.3, while 12 of 10 keeps the full id 0
        /// colour.
        /// </summary>
        private static Color EvaluateColor(int actorsCount, int maxCount)
        {
            float fillRatio = (float)actorsCount / (float)maxCount;
            Color color = ((fillRatio > 0f && fillRatio <= 0.3f) ? ActorStateInjury.GetColorById(4) : ((fillRatio > 0.3f && fillRatio <= 0.5f) ? ActorStateInjury.GetColorById(3) : ((fillRatio > 0.5f && fillRatio <= 0.75f) ? ActorStateInjury.GetColorById(2) : ((!(fillRatio > 0.75f) || !(fillRatio <= 0.9f)) ? ((fillRatio > 0.9f) ? ActorStateInjury.GetColorById(0) : Color.clear) : ActorStateInjury.GetColorById(1)))));
            if (fillRatio > 0f && fillRatio <= 1f)
            {
                color = Color.Lerp(color, Color.white, 0.5f);
            }
            color.a = fillRatio;
            return color;
        }
    }
}
