/*
 * One entry in a scouting destination list, used by both the scout squad panel and the missions
 * panel. An Assign method fills it as a mission, depot, looting location or hospital return. Each
 * one sets MarkerType and the identifiers later read by EnablePath and Assign, then SetSprites
 * picks the art for that type. Clicks and actions go to whichever parent view owns the scroll
 * list. The select and deselect methods switch between the plain, hovered and selected backgrounds
 * and show or hide the description, behaving differently for gamepad and mouse.
 */
using System;
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDScrollElementScoutingMission : HUDScrollElement
    {
        [SerializeField] private Image background;
        [SerializeField] private Image backgroundHovered;
        [SerializeField] private Image backgroundSelected;
        [SerializeField] private Image descBackground;
        [SerializeField] private Image icon;
        [SerializeField] private Image desc;
        [SerializeField] private TextLocalised titleText;
        [SerializeField] private TextFormattable descText;
        [SerializeField] private TMP_Text timeRequired;

        [SerializeField] private Sprite[] iconSprites;
        [SerializeField] private Sprite[] backgroundSprites;
        [SerializeField] private Sprite[] backgroundHoveredSprites;
        [SerializeField] private Color[] backgroundDescColors;

        /// <summary>
        /// For Mission markers these hold the quest id and its description key. For Depot, Looting
        /// and Location markers, missionID holds the region name and missionDesc the segment name.
        /// </summary>
        private string missionID;
        private string missionDesc;
        /// <summary>
        /// Joined resource tags for depots and looting locations, one tag per resource with a
        /// positive amount. It is shown as the description and passed on by Assign.
        /// </summary>
        private string missionAddDesc;

        /// <summary>
        /// Also used as the index into the sprite and colour arrays in SetSprites.
        /// </summary>
        public MarkerType MarkerType;

        private const int HourID = 0;
        private const int MinID = 4;
        private StringBuilder builder = new StringBuilder("99H 99MIN");

        public string Mission => missionID;
        public string MissionDesc => missionDesc;
        public string MissionAddDesc => missionAddDesc;

        private HUDScoutingScoutView ScoutView => ParentScrollView.ParentView as HUDScoutingScoutView;
        private HUDScoutingMissionsView SegmentView => ParentScrollView.ParentView as HUDScoutingMissionsView;

        /// <summary>
        /// Taken from whichever parent view type hosts the list; null when the parent is neither.
        /// </summary>
        public AIBehaviourScoutingLoop Behaviour
        {
            get
            {
                if (ScoutView != null)
                {
                    return ScoutView.Behaviour;
                }

                if (SegmentView != null)
                {
                    return SegmentView.Behaviour;
                }

                return null;
            }
        }

        /// <summary>
        /// Resets all highlight and description state on activation, because the scout panel reuses
        /// these objects from a pool.
        /// </summary>
        public override void Activate()
        {
            base.Activate();
            OnDeselect();
        }

        /// <summary>
        /// The description is set from the localised desc key only when descText is assigned. The
        /// time label is hidden for every marker type.
        /// </summary>
        public void AssignMission(GlobalMapManager.ScoutingQuest quest)
        {
            MarkerType = MarkerType.Mission;
            missionID = quest.id;
            missionDesc = quest.desc;
            titleText.SetText(quest.locKey);
            if (descText != null)
            {
                descText.SetText(GameData.Lang[missionDesc]);
            }

            SetSprites(MarkerType);
            timeRequired.gameObject.SetActive(false);
        }

        public void AssignDepot(GlobalMapManager.GlobalMapDepot depot)
        {
            MarkerType = MarkerType.Depot;
            missionID = depot.region;
            missionDesc = depot.segment;
            titleText.SetText(depot.name);
            // A tag is added only for a positive daily amount. For example, daily food 2 with
            // every other amount 0 gives just "<#Resources_food>".
            missionAddDesc = depot.dailyPhysMed > 0 ? "<#Resources_MedRed>" : "";
            missionAddDesc += depot.dailyChemMed > 0 ? "<#Resources_MedGreen>" : "";
            missionAddDesc += depot.dailyPsychMed > 0 ? "<#Resources_MedBlue>" : "";
            missionAddDesc += depot.dailyFood > 0 ? "<#Resources_food>" : "";
            missionAddDesc += depot.dailyFreight > 0 ? "<#Resources_freight>" : "";
            missionAddDesc += depot.dailyAlcohol > 0 ? "<#Resources_alcohol>" : "";

            titleText.SetText("HUD_DepotIncome");

            descText.SetText(missionAddDesc);
            SetSprites(MarkerType);
            timeRequired.gameObject.SetActive(false);
        }

        public void AssignLootingLocation(GlobalMapManager.GlobalMapLootingLocation lootingLocation)
        {
            MarkerType = MarkerType.Looting;
            missionID = lootingLocation.region;
            missionDesc = lootingLocation.segment;
            // Builds the same tags as for depots, but from the location's own amounts. For
            // example, physMed 1 and alcohol 4 with the rest 0 give
            // "<#Resources_MedRed><#Resources_alcohol>".
            missionAddDesc = lootingLocation.physMed > 0 ? "<#Resources_MedRed>" : "";
            missionAddDesc += lootingLocation.chemMed > 0 ? "<#Resources_MedGreen>" : "";
            missionAddDesc += lootingLocation.psychMed > 0 ? "<#Resources_MedBlue>" : "";
            missionAddDesc += lootingLocation.food > 0 ? "<#Resources_food>" : "";
            missionAddDesc += lootingLocation.freight > 0 ? "<#Resources_freight>" : "";
            missionAddDesc += lootingLocation.alcohol > 0 ? "<#Resources_alcohol>" : "";

            titleText.SetText("HUD_PossibleResources");

            descText.SetText(missionAddDesc);
            SetSprites(MarkerType);
            timeRequired.gameObject.SetActive(false);
        }

        /// <summary>
        /// The hospital return entry uses only the region and segment of the looting-location
        /// shape, and the region name also goes to the title.
        /// </summary>
        public void AssignHospital(GlobalMapManager.GlobalMapLootingLocation lootingLocation)
        {
            MarkerType = MarkerType.Location;
            missionID = lootingLocation.region;
            missionDesc = lootingLocation.segment;
            titleText.SetText(missionID);
            SetSprites(MarkerType);
            timeRequired.gameObject.SetActive(false);
        }

        /// <summary>
        /// Prefers the resource tag string and falls back to the localised description key.
        /// </summary>
        public void RefreshDesc()
        {
            if (!String.IsNullOrEmpty(missionAddDesc))
            {
                descText.SetText(missionAddDesc);
            }
            else
            {
                descText.SetText(GameData.Lang[missionDesc]);
            }
        }


        /// <summary>
        /// Each array is indexed by the marker type's integer value and applied only when it is
        /// long enough. A short array leaves the previous sprite or colour in place. The hovered
        /// and selected backgrounds share one sprite.
        /// </summary>
        private void SetSprites(MarkerType type)
        {
            int t = (int) type;
            if (iconSprites.Length > t)
            {
                icon.sprite = iconSprites[t];
            }

            if (backgroundSprites.Length > t)
            {
                background.sprite = backgroundSprites[t];
            }

            if (backgroundHoveredSprites.Length > t)
            {
                backgroundHovered.sprite = backgroundHoveredSprites[t];
                backgroundSelected.sprite = backgroundHoveredSprites[t];
            }

            if (backgroundDescColors.Length > t && descBackground != null)
            {
                descBackground.color = backgroundDescColors[t];
            }
        }

        /// <summary>
        /// Goes to the scout panel if that is the parent, otherwise to the missions panel. With
        /// neither parent, nothing happens.
        /// </summary>
        public override void OnClick()
        {
            HUDScoutingScoutView scoutView = ParentScrollView.ParentView as HUDScoutingScoutView;
            if (scoutView != null)
            {
                scoutView.OnPOIClick(this);
                return;
            }

            HUDScoutingMissionsView missionView = ParentScrollView.ParentView as HUDScoutingMissionsView;
            if (missionView != null)
                missionView.OnMissionSelect(this);
        }

        /// <summary>
        /// Runs only the base selection, skipping this class's background and path changes.
        /// </summary>
        public void OnHover(bool withMouse)
        {
            base.OnSelect(withMouse);
        }

        /// <summary>
        /// Gamepad focus counts as full selection: selected background, expanded description, and,
        /// under the scout panel, becoming its selected element with its path drawn. Mouse focus
        /// only switches to the hovered background.
        /// </summary>
        public override void OnSelect(bool withMouse)
        {
            base.OnSelect(withMouse);

            if (PlayerAgentBase.GamepadInUse)
            {
                background.gameObject.SetActive(false);
                backgroundHovered.gameObject.SetActive(false);
                backgroundSelected.gameObject.SetActive(true);
                if (desc != null && descText != null)
                {
                    desc.gameObject.SetActive(true);
                    LayoutRebuilder.ForceRebuildLayoutImmediate(descText.transform.parent as RectTransform);
                }

                if (ScoutView)
                {
                    ScoutView.selectedElement = this;
                    ScoutView.EnablePath();
                }

                LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            }
            else
            {
                background.gameObject.SetActive(false);
                backgroundHovered.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Confirmation step. With a gamepad it sends the squad through the scout panel's Assign,
        /// which rebuilds the list. With a mouse it shows the selected background and expands the
        /// description.
        /// </summary>
        public void OnSelect()
        {
            if (PlayerAgentBase.GamepadInUse)
            {
                ScoutView.Assign();
            }
            else
            {
                background.gameObject.SetActive(false);
                backgroundHovered.gameObject.SetActive(false);
                backgroundSelected.gameObject.SetActive(true);
                if (desc == null || descText == null)
                    return;

                desc.gameObject.SetActive(true);
                LayoutRebuilder.ForceRebuildLayoutImmediate(descText.transform.parent as RectTransform);
                LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            }
        }

        /// <summary>
        /// Every action id is treated as a click.
        /// </summary>
        public override void OnAction(string id)
        {
            OnClick();
        }

        /// <summary>
        /// Losing focus always restores the plain background. With a gamepad the selected state and
        /// description are also collapsed; with a mouse a clicked entry stays selected.
        /// </summary>
        public override void Deselect()
        {
            background.gameObject.SetActive(true);
            backgroundHovered.gameObject.SetActive(false);

            if (PlayerAgentBase.GamepadInUse)
            {
                OnDeselect();
            }
        }

        /// <summary>
        /// Full reset to the plain state. Both layouts are rebuilt right away so the entry shrinks
        /// in the same frame once the description is hidden. Layout work is skipped when desc or
        /// descText is not assigned.
        /// </summary>
        public void OnDeselect()
        {
            background.gameObject.SetActive(true);
            backgroundHovered.gameObject.SetActive(false);
            backgroundSelected.gameObject.SetActive(false);
            if (desc == null || descText == null)
                return;

            desc.gameObject.SetActive(false);
            LayoutRebuilder.ForceRebuildLayoutImmediate(descText.transform.parent as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }
    }
}
