/*
 * Pooled HUD row for one scouting squad. Initialize stores the scout leader and fills the leader
 * name, the squad title, and the scout and dog counts. After that, the activity text and progress
 * bar are refreshed about once per second from the scout's current behaviour. Initialize has to
 * run before the first refresh, because every refresh reads the stored scout.
 */
using System.Text;
using Base;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDMissionElement : MonoBehaviour, IAutoPoolable
    {
        [SerializeField] private TMP_Text titleText = null;
        [SerializeField] private TMP_Text leaderName = null;
        [SerializeField] private TMP_Text percentage = null;
        [SerializeField] private TMP_Text activity = null;
        [SerializeField] private TMP_Text scoutCount = null;
        [SerializeField] private TMP_Text dogsCount = null;
        [SerializeField] private Image fillBar = null;

        /// <summary>
        /// Two-character buffer shared by the scout and dog counts. Each count is written to its
        /// label before the next fill overwrites the buffer.
        /// </summary>
        private StringBuilder builder = new StringBuilder("99", 2);
        private StringBuilder percentBuilder = null;
        private StringBuilder squadBuilder = null;
        private const string ON_THE_WAY = "HUD_ScoutsOnTheWay";
        private const string ON_WAITING = "HUD_ScoutsWaiting";
        private const string ON_RETURNING = "HUD_ScoutsReturning";
        private const string SQUAD_NAME = "HUD_ScoutsSquad";
        private const string PERCENT_VIEW = "HUD_SimplePercent";
        private GlobalMapManager.ScoutingQuest missionData = default;

        private float rareUpdateTimer = 0;
        private ActorHuman scout;

        private void Update()
        {
            // The timer has one second subtracted rather than being reset to zero, so leftover
            // time carries over. For example, 1.02 s becomes 0.02 s.
            rareUpdateTimer += Time.deltaTime;
            if (rareUpdateTimer < 1.0f)
            {
                return;
            }

            RareUpdate();
        }

        public PoolableObject Poolable { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        
        public void Initialize(ActorHuman initScout, int id)
        {
            scout = initScout;
            leaderName.SetText(scout.FirstName + " " + scout.LastName);
            string squad = GameData.Lang[SQUAD_NAME];

            // The position of the "%v" placeholder in the localized squad title is the range into
            // which the squad id is written.
            int firstIndex = squad.IndexOf("%v");
            squadBuilder = new StringBuilder(squad, squad.Length);
            TextUtility.FillIntToStringBuilder(squadBuilder, id, firstIndex, firstIndex + 1);
            titleText.SetText(squadBuilder);
            
            TextUtility.FillIntToStringBuilder(builder, (int)scout.GetParam("ScoutsCount"));
            scoutCount.SetText(builder);
            TextUtility.FillIntToStringBuilder(builder, (int)scout.GetParam("DogsCount"));
            dogsCount.SetText(builder);
            UpdateMissionTime();
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }

        private void RareUpdate()
        {
            rareUpdateTimer -= 1.0f;
            UpdateMissionTime();
        }

        private void UpdateMissionTime()
        {
            ActorSideDataScout sideData = scout.GetSideData<ActorSideDataScout>();
            // Both scouting behaviours produce the same "on the way to region" text, and each one
            // supplies its own Progress. When the scout has no target segment, the region comes
            // from the root segment.
            if (scout.HasBehaviourOfType(BehaviourType.Scout))
            {
                AIBehaviourScout scoutingBehaviour = scout.GetCurrentBehaviour<AIBehaviourScout>();
                string onTheWay = GameData.Lang[ON_THE_WAY];
                string region = GameData.Lang[sideData.TargetSegment == null ? GlobalMapManager.RootSegment.ParentRegion.name : sideData.TargetSegment.ParentRegion.name];
                activity.SetText(onTheWay.Replace("%v", region));
                SetPercentage(scoutingBehaviour.Progress);
                return;
            }

            if(scout.HasBehaviourOfType(BehaviourType.ScoutingLocation))
            {
                AIBehaviourScoutingLocation scoutingBehaviour = scout.GetCurrentBehaviour<AIBehaviourScoutingLocation>();
                string onTheWay = GameData.Lang[ON_THE_WAY];
                string region = GameData.Lang[sideData.TargetSegment == null ? GlobalMapManager.RootSegment.ParentRegion.name : sideData.TargetSegment.ParentRegion.name];
                activity.SetText(onTheWay.Replace("%v", region));
                SetPercentage(scoutingBehaviour.Progress);
                return;
            }

            // Any other behaviour is shown as waiting, with 0% progress.
            SetPercentage(0.0f);
            activity.SetText(GameData.Lang[ON_WAITING]);
        }

        private void SetPercentage(float percent)
        {
            string percentView = GameData.Lang[PERCENT_VIEW];
            percentBuilder = new StringBuilder(percentView, percentView.Length);
            // percent is a fraction from 0 to 1, and it is truncated after scaling. For example,
            // 0.456 becomes 45 in the percent template, while the fill bar takes the raw 0.456.
            TextUtility.FillIntToStringBuilder(percentBuilder, (int)(percent * 100), 0, 3);
            percentage.SetText(percentBuilder);
            fillBar.fillAmount = percent;
        }
    }
}
