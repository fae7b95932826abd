/*
 * Fills a staff card for one human actor and keeps its energy readout current. AssignActor is the
 * entry point: it stores the actor, then writes the portrait, name, bio segments, job header and
 * unit colour, rebuilds the layouts and replaces the pooled trait hovers. When showAssignInf is
 * set, it also fills the assignment panel through RefreshAssingInformation. The stored actor is
 * shared state, read later by LateUpdate, which re-derives the energy band every frame, and by the
 * assignment helpers. Update eases the information scrollbar only while a gamepad is in use,
 * driven by SetScrollDir.
 */
using UnityEngine;
using TMPro;

using Base;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.EventSystems;

namespace FieldHospital
{
    public class HUDStaffMemberCard : MonoBehaviour
    {
        /// <summary>
        /// One bio row set up in the inspector: segmentType selects which actor text fills it
        /// ("born" or "bio"), segment is the row that is shown or hidden, and text receives the
        /// string.
        /// </summary>
        [Serializable]
        public struct ActorBioSegment
        {
            public string segmentType;
            public Transform segment;
            public TMP_Text text;
        }
        /// <summary>
        /// Maps a tierless job id, compared against actor.JobNoTier, to the tint of the unit type
        /// icon.
        /// </summary>
        [Serializable]
        public struct UnitTypeColor
        {
            public string job;
            public Color color;
        }

        /// <summary>
        /// Localisation keys for the assignment panel header: the assigned place for most jobs, and
        /// the patient count for doctors.
        /// </summary>
        const string ASSIGNED_PLACE = "HUD_Truck_Assigned";
        const string ASSIGNED_PATIENTS = "HUD_Assigned_Patients";

        [SerializeField]
        Image actorIcon;
        [SerializeField]
        Image unitType;
        [SerializeField]
        TMP_Text actorName;
        [SerializeField]
        TMP_Text jobHeader;
        [SerializeField]
        TMP_Text actorEnergyLevel;

        /// <summary>
        /// Index into actorEnergyStates and energyColours of the band last shown; -1 makes the next
        /// UpdateEnergyState write the text and colours.
        /// </summary>
        int energyState = 0;

        [SerializeField]
        GameObject exitButton;

        [SerializeField]
        GameObject assignInf;

        [SerializeField]
        TMP_Text assignType;
        [SerializeField]
        TMP_Text assignPatientCount;
        [SerializeField]
        TMP_Text assignText;
        [SerializeField]
        Image assignBuildingIcon;
        [SerializeField]
        Image actorEnergyLevelImage;

        [SerializeField]
        RectTransform bioRect;

        [SerializeField]
        ActorBioSegment[] actorBio = null;

        [SerializeField]
        string traitHoverPool = "HUD_TraitDescription";

        [SerializeField]
        Transform traitsParent;

        [SerializeField]
        RectTransform nameRect;

        /// <summary>
        /// Indexed by energy band 0 to 5, so it needs at least six entries to match
        /// actorEnergyStates.
        /// </summary>
        [SerializeField]
        Color[] energyColours;

        [SerializeField]
        Color defaultUnitTypeColour;
        [SerializeField]
        UnitTypeColor[] unitTypeColours;

        [SerializeField]
        bool showAssignInf;
        [SerializeField]
        bool isStaffView;

        [SerializeField]
        Scrollbar informationScrollbar;

        /// <summary>
        /// Hover widgets taken from the traitHoverPool pool for the current actor; ClearTraits
        /// disposes them and empties the list.
        /// </summary>
        public List<HUDActorTraitHover> _traitHovers { get; private set; } = new List<HUDActorTraitHover>(10);

        /// <summary>
        /// Preallocated one- and two-character buffers for the patient counter;
        /// RefreshAssignedPatientsText picks one by digit count and writes the number into it.
        /// </summary>
        private StringBuilder counterSmallBuilder = new StringBuilder("9", 1);
        private StringBuilder counterBuilder = new StringBuilder("99", 2);

        private RectTransform informationRect;

        private ActorHuman actor;

        /// <summary>
        /// Energy band labels run from index 0 (above 85%) to 4 (at or below the collapse
        /// threshold), with 5 for the completely_exhausted state.
        /// </summary>
        readonly static Base.LocalisedString[] actorEnergyStates = new Base.LocalisedString[6]
{
            "actor_energyPletiful",
            "actor_energyNeutral",
            "actor_energyLow",
            "actor_energyVeryLow",
            "actor_energyCritical",
            "REST_COLLAPSED"

};

        /// <summary>
        /// Caches the assignment panel's RectTransform for the layout rebuild in
        /// RefreshAssingInformation.
        /// </summary>
        void Awake()
        {
            informationRect = assignInf.GetComponent<RectTransform>();
        }

        void OnEnable()
        {
            assignInf.gameObject.SetActive(showAssignInf);

            exitButton.gameObject.SetActive(!isStaffView);
        }

        void Update()
        {
            if (PlayerAgentBase.GamepadInUse)
            {
                // currentScrollValue is passed by ref so CheckInformationScroll can move the
                // target using scrollDir.
                PatientInspect.CheckInformationScroll(ref currentScrollValue, scrollDir, informationScrollbar);

                if (currentScrollValue != informationScrollbar.value)
                {
                    // Eases toward the target at a rate of 8 per unscaled second, so it keeps
                    // moving when Time.timeScale is zero; at 60 fps each frame closes about 13% of
                    // the gap.
                    informationScrollbar.value = Mathf.Lerp(informationScrollbar.value, currentScrollValue, 8 * Time.unscaledDeltaTime);
                }

            }
        }



        /// <summary>
        /// Target scrollbar value and scroll direction; scrollDir comes from SetScrollDir and is
        /// only read while a gamepad is in use.
        /// </summary>
        float currentScrollValue;
        float scrollDir;
        public void SetScrollDir(float dir)
        {
            scrollDir = dir;
        }



        /// <summary>
        /// Binds the card to an actor and redraws every section. A null actor is still stored and
        /// the method returns early, which also stops LateUpdate's energy refresh, since
        /// UpdateEnergyState checks for it.
        /// </summary>
        public void AssignActor(ActorHuman actor)
        {

            this.actor = actor;

            if (!actor)
                return;

            if (showAssignInf)
            {
                RefreshAssingInformation(actor);
            }

            actorIcon.sprite = actor.Face;

            actorName.SetText(actor.ToStringShort());

            // Only segments tagged "born" or "bio" are filled; empty text hides a segment rather
            // than showing a blank row.
            foreach (ActorBioSegment segment in actorBio)
            {
                switch (segment.segmentType)
                {
                    case "born":
                        TrySetinformationText(segment, actor.BornInformation);
                        break;

                    case "bio":
                        TrySetinformationText(segment, actor.BioInformation);
                        break;
                }

            }

            // Each segment is rebuilt before bioRect, so the parent measures its children at their
            // new sizes.
            foreach (ActorBioSegment segment in actorBio)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(segment.segment as RectTransform);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(bioRect);

            jobHeader.SetText(GameData.Lang[actor.JobNoTier]);

            // Reset to -1 so the energy text and colours are written for the new actor, even when
            // it falls in the same band as the previous one.
            energyState = -1;
            UpdateEnergyState();
            UpdateUnitTypeColor();
            LayoutRebuilder.ForceRebuildLayoutImmediate(nameRect);


            // Old hovers are disposed first so that reassigning the card does not stack traits;
            // temporary traits are skipped.
            ClearTraits();
            for (int i = 0; i < actor.Traits.Count; i++)
            {
                if (this.actor.Traits[i].IsTemporary == false)
                {
                    HUDActorTraitHover trait = Base.ObjectPool.GetFromPool(traitHoverPool).GetComponent<HUDActorTraitHover>();
                    trait.AssignTrait(actor.Traits[i]);
                    trait.transform.SetParent(traitsParent);
                    _traitHovers.Add(trait);

                    // LocalReset runs after SetParent so it acts on the transform inside its new
                    // parent.
                    trait.transform.LocalReset();
                }
            }
        }

        /// <summary>
        /// The struct is a copy, but its fields reference scene objects, so activating the row and
        /// setting its text still reach the real row.
        /// </summary>
        private void TrySetinformationText(ActorBioSegment segment, string textToSet)
        {

            if (String.IsNullOrEmpty(textToSet))
            {
                segment.segment.gameObject.SetActive(false);
                return;
            }

            segment.segment.gameObject.SetActive(true);
            segment.text.SetText(textToSet);

        }

        /// <summary>
        /// Hides the fallback text label first; only the building path in RefreshAssingedText shows
        /// it again, when no icon exists. Doctors show their patientQueue parameter cast to int,
        /// and other jobs show their assigned place; the panel layout is rebuilt afterwards.
        /// </summary>
        public void RefreshAssingInformation(ActorHuman actor)
        {

            assignText.gameObject.SetActive(false);

            if (actor.IsJob("doctor"))
            {
                RefreshAssignedPatientsText((int)actor.GetParam("patientQueue"));
            }

            else
            {
                RefreshAssingedText();
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(informationRect);

        }

        private void RefreshAssignedPatientsText(int count)
        {
            assignBuildingIcon.gameObject.SetActive(false);
            assignPatientCount.gameObject.SetActive(true);

            assignType.SetText(GameData.Lang[ASSIGNED_PATIENTS]);

            //digits counter
            int digitCount = 0;
            // Zero is given one digit directly instead of going through CountDigits.
            if (count == 0)
            {
                digitCount = 1;
            }
            else
            {
                digitCount = MathUtility.CountDigits(count)

                ;
            }

            StringBuilder builder;
            // One digit uses the one-character buffer and anything else uses the two-character
            // one: 7 goes to counterSmallBuilder, while 12 and 123 both go to counterBuilder.
            switch (digitCount)
            {
                case 1:
                    builder = counterSmallBuilder;
                    break;

                case 2:
                default:
                    builder = counterBuilder;
                    break;
            }

            TextUtility.FillIntToStringBuilder(builder, count);
            assignPatientCount.SetText(builder);

        }

        /// <summary>
        /// Reads the card's stored actor, set by AssignActor, not the argument passed to
        /// RefreshAssingInformation. Without worker side data, the parent object of the assignment
        /// panel is hidden.
        /// </summary>
        private void RefreshAssingedText()
        {
            assignPatientCount.gameObject.SetActive(false);
            assignBuildingIcon.gameObject.SetActive(true);


            ActorSideDataWorker sideData = actor.GetSideData<ActorSideDataWorker>();

            if (!sideData)
            {
                assignInf.transform.parent.gameObject.SetActive(false);
                return;
            }

            assignType.SetText(GameData.Lang[ASSIGNED_PLACE]);

            // Engineers running a production building behaviour show the resource icon for their
            // assigned building type; otherwise, an engineer with a task assignment shows the
            // upgrade icon. An engineer with neither falls through to the building icon, like
            // other jobs.
            if (actor.IsJob("engineer"))
            {
                if (actor.GetCurrentBehaviour<AIBehaviourProductionBuilding>() != null)
                {
                    assignBuildingIcon.sprite = IconContainer.Instance.FindResourceIcon(sideData.AssignedBuildingType);
                    return;
                }
                else if (sideData.HasTaskAssignment)
                {
                    assignBuildingIcon.sprite = IconContainer.FindUpgrade(sideData.AssignedTaskType);
                    return;
                }
            }

            Sprite icon = IconContainer.Instance.FindBuildingIcon(sideData.AssignedBuildingType);

            // Without an icon, the localised building name is shown in its place.
            if (icon == null)
            {
                assignBuildingIcon.gameObject.SetActive(false);
                assignText.gameObject.SetActive(true);

                assignText.SetText(GameData.Lang[sideData.AssignedBuildingType]);
            }
            else
            {
                assignBuildingIcon.sprite = icon;
            }



        }



        /// <summary>
        /// Polls energy every frame; UpdateEnergyState only touches the text and colours when the
        /// band changes.
        /// </summary>
        void LateUpdate()
        {
            UpdateEnergyState();
        }



        /// <summary>
        /// Because hovers are disposed on disable, a re-enabled card shows no traits until
        /// AssignActor runs again.
        /// </summary>
        void OnDisable()
        {
            ClearTraits();
        }

        private void ClearTraits()
        {
            for (int i = 0; i < _traitHovers.Count; i++)
            {
                _traitHovers[i].Dispose();
            }

            _traitHovers.Clear();
        }

        void UpdateEnergyState()
        {
            if (!actor)
                return;

            int energyState;

            // The first true check wins: an EnergyPercentage of 0.6 fails > 0.85 and passes >
            // 0.55, giving band 1 (actor_energyNeutral). completely_exhausted overrides any
            // percentage. The local shadows the field, which is updated only on a change.
            if (actor.HasState("completely_exhausted"))
                energyState = 5;
            else if (actor.EnergyPercentage > 0.85f)
                energyState = 0;
            else if (actor.EnergyPercentage > 0.55f)
                energyState = 1;
            else if (actor.EnergyPercentage > 0.35f)
                energyState = 2;
            else if (actor.EnergyPercentage > GameData.Etc.rest_data.close_to_collapse_threshold_float)
                energyState = 3;
            else
                energyState = 4;

            if (energyState != this.energyState)
            {
                this.energyState = energyState;
                actorEnergyLevel.SetText(actorEnergyStates[this.energyState]);
                actorEnergyLevel.color = energyColours[this.energyState];
                actorEnergyLevelImage.color = energyColours[this.energyState];
            }
        }

        /// <summary>
        /// Doctor jobs look up their tierless job in unitTypeColours and take the first match; if
        /// none matches, the icon keeps its current colour. Every other job gets
        /// defaultUnitTypeColour.
        /// </summary>
        void UpdateUnitTypeColor()
        {
            if (actor.IsJob("doctor"))
            {
                for (int i = 0; i < unitTypeColours.Length; i++)
                {
                    if (unitTypeColours[i].job == actor.JobNoTier)
                    {
                        unitType.color = unitTypeColours[i].color;
                        break;
                    }
                }
            }
            else
            {
                unitType.color = defaultUnitTypeColour;
            }
        }
    }
}
