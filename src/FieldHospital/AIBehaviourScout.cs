/*
 * Drives a scouting mission on the global map in three parts run in order. First every actor moves
 * to the mission segment, then the primary scout waits the quest's wait time, and finally a last
 * part closes the HUD quest, clears the scout's mission and fires the finish event once. The
 * mission key is the first entry of parameters, and the destination building is the first side
 * target. OnFire sets totalTime to travel time plus wait time, and the progress properties measure
 * against it using the primary scout's global-map move. A HUD quest is registered on every fire,
 * including after a load.
 */
using System.Collections.Generic;
using FSM;
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class AIBehaviourScout : AIBehaviour, ICommunicateCallback, GameEventQuest.IQuestHandle
    {
        private class Part1_MoveToDestination : Part<AIBehaviourScout>
        {
            public override void Fire()
            {
                base.Fire();
				// Looks up the quest's segment and orders all actors to move there, with
				// Destination as the target.
				GlobalMapManager.ScoutingQuest quest = GlobalMapManager.GetMissionDetails(Behaviour.Mission);
				GlobalMapRegionSegment segment = GlobalMapManager.FindSegment(quest.region, quest.segment);
				Behaviour.OrderAllActors(BehaviourType.GlobalMapMove, null, Behaviour.Destination, segment);
			}
			public override bool IsFinished()
            {
                return ActorsBackToBehaviour;
            }

            public override void RareUpdate() { }
            public override void Update() { }
        }

        private class Part2_WaitForTime : Part<AIBehaviourScout>
        {
            public override void Fire()
            {
                base.Fire();

                // Creates a wait behaviour for the primary scout through player 0's orders; the
                // wait in minutes is the quest wait time truncated to int.
                var waitBehaviour = ((PlayerGameAgent)PlayersManager.GetPlayerAgent(0))
                    .Orders.CreateBehaviour(BehaviourType.WaitForTime, Behaviour.PrimaryScout) as AIBehaviourWaitForTime;

                var quest = GlobalMapManager.GetMissionDetails(Behaviour.Mission);
                waitBehaviour.WaitTimeInMinutes = (int)quest.waitTime;
            }

            public override bool IsFinished()
            {
                return ActorsBackToBehaviour;
            }

            public override void RareUpdate() { }
            public override void Update() { }
        }

        /// <summary>
        /// Final part. IsFinished always returns false, so setting MissionFinished and
        /// ReadyToDispose is the only completion signal it gives.
        /// </summary>
        private class Part3_WaitForDispose : Part<AIBehaviourScout>
        {
            private bool firedEvents;

            public override void Fire()
            {
                base.Fire();

                firedEvents = false;
            }

            public override bool IsFinished()
            {
                return false;
            }

            public override void Dispose()
            {
                base.Dispose();

                firedEvents = false;
            }

            public override void RareUpdate() { }

            public override void Update()
            {
                // The firedEvents guard makes the closing steps run only once; they are also held
                // back while the time scale is zero.
                if (firedEvents)
                    return;

                if (Mathf.Approximately(Time.timeScale, 0.0f))
                    return;

                Behaviour.OnLocationReached();

                var ssd = Behaviour.PrimaryScout.GetSideData<ActorSideDataScout>();
                if (ssd != null) ssd.RemoveCurrentMission();

                if(ssd != null)
                {
                    ssd.Uncancellable = false;
                }

                Behaviour.MissionFinished = true;

                Behaviour.ReadyToDispose = true;

                Events.Gameplay.Scouting.OnFinish.Invoke(Behaviour.Mission);

                firedEvents = true;
            }
        }
		/// <summary>
		/// Cap passed to the movement calculation when either segment is missing or is the root
		/// segment; otherwise the cap passed is 0.
		/// </summary>
		public const int DefaultGlobalMapExitTime = 60;

        /// <summary>
        /// Full mission length, travel plus wait. It is set in OnFire or restored on load, and
        /// reset to 0 on dispose.
        /// </summary>
        private float totalTime;

        public AIBehaviourScout()
        {
            AddPart(new Part1_MoveToDestination());
            AddPart(new Part2_WaitForTime());
            AddPart(new Part3_WaitForDispose());
        }

        public CallbackParam Param { get; private set; }

        public override BehaviourType Type => BehaviourType.Scout;
        protected override MainActorType MainActorImportanceType => MainActorType.AnyImportant;
        public override int ListingPriority => 9000;
        public ActorHuman PrimaryScout => actors[0] as ActorHuman;
        /// <summary>
        /// Returns an empty string when there are no parameters, and null when the first parameter
        /// is not a string.
        /// </summary>
        public string Mission
        {
            get
            {
                if (parameters.Count <= 0)
                    return "";

                return parameters[0] as string;
            }
        }

        private ActorBuilding Destination => sideTargets[0] as ActorBuilding;
        public bool MissionFinished { get; private set; }
        public bool ReadyToDispose { get; private set; }

        /// <summary>
        /// Part indices: 0 is the move part and 2 is Part3_WaitForDispose.
        /// </summary>
        public bool AreScoutsMovingToMission => CurrentPart == 0;
        public bool AreScoutsReturningFromMission => CurrentPart == 2;

        /// <summary>
        /// Time moved so far by the primary scout's global-map move. Without such a move it reads
        /// as totalTime from part 1 onward and as 0 before that, so Progress is 1 during the wait.
        /// </summary>
        private float CurrentProgress
        {
            get
            {
                var behaviour = PrimaryScout.GetCurrentBehaviour<AIBehaviourGlobalMapMove>(true);

                if (behaviour == null)
                {
                    if (CurrentPart >= 1)
                        return totalTime;
                    return 0.0f;
                }

                return behaviour.TimeMoved;
            }
        }
        /// <summary>
        /// With totalTime 180 and 45 moved, Progress is 0.25 and TimeRemaining is 135.
        /// RemainingTime is not clamped and can drop below zero.
        /// </summary>
        public float Progress => Mathf.Clamp01(CurrentProgress / totalTime);
        public int TimeRemaining => (int)System.Math.Clamp(totalTime - CurrentProgress, 0, totalTime);
        public float RemainingTime => (totalTime - CurrentProgress);

        public void OnCallback(string marker)
        {
            MissionFinished = true;
            ReadyToDispose = true;
        }

        protected override bool OnFire()
        {
            //Missing mission
            if (Mission == null)
            {
                // Only a non-string first parameter leads here; an empty parameter list yields an
                // empty string and the fire continues.
                Dispose();
                return false;
            }

            MissionFinished = false;
            ReadyToDispose = false;
            var quest = GlobalMapManager.GetMissionDetails(Mission);


            // Outside a load the start event, mission assignment and totalTime are set up here; on
            // load, totalTime keeps its saved value.
            if (!GameSave.LoadPending)
            {
                Events.Gameplay.Scouting.OnStart.Invoke(this);
                var ssd = PrimaryScout.GetSideData<ActorSideDataScout>();
                if (ssd != null)
                {
                    ssd.SetCurrentMission(quest);
                }
                var currentSegment = ssd != null ? ssd.CurrentSegment : null;
                var questSegment = GlobalMapManager.FindSegment(quest.region, quest.segment);
                totalTime = GetTravelTime(PrimaryScout, questSegment, currentSegment);
                totalTime += (int)quest.waitTime;
                PrimaryScout.SetParamModifier("VO_AssignmentChanged", 1.1f);

                SceneAudioManager.Play2DSound("FB_Scout_MissionStart");
            }

            GameEventQuest.QuestRawData qrd = new GameEventQuest.QuestRawData();
            qrd.icon = IconContainer.Instance.FindPersonelIcon("scout");
            qrd.questDataType = GameEventQuest.QuestType.ScoutMission;
            // Taken from the totalTime just set, clamped and truncated.
            qrd.questTimer = TimeRemaining;
            qrd.questName = quest.locKey;
            qrd.descriptionLockit = quest.desc;
            qrd.additionalData = PrimaryScout.ToStringShort();
            GameEventQuest gev = new GameEventQuest();
            gev.Initialize(qrd, this);
            HUDQuestManager.Instance.AddQuest(gev);

            return true;
        }

        public static float GetTravelTime(Actor mainScount, GlobalMapRegionSegment questSegment, GlobalMapRegionSegment currentSegment)
        {
            float maxTravelTime = 0.0f;

            if (currentSegment == null || questSegment == null
                || currentSegment == GlobalMapManager.RootSegment
                || questSegment == GlobalMapManager.RootSegment)
                maxTravelTime = DefaultGlobalMapExitTime;

            return GlobalMapManager.CalculateMovementTimeToForActor(mainScount, currentSegment, questSegment, maxTravelTime);
        }

        private void OnLocationReached()
        {
            var quest = GlobalMapManager.GetMissionDetails(Mission);

            // Closes the HUD quest by the same locKey that was used as its name in OnFire.
            HUDQuestManager.Instance.DisposeQuest(quest.locKey);
        }

        protected override void OnDispose()
        {
            // Each dispose adds 1 to the sum_missions temp counter.
            FSM.TempData.ChangeNumber("sum_missions", 1.0f);
            SceneAudioManager.Play2DSound("FB_Scout_Return");
            totalTime = 0.0f;
        }

        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            container["Mission"] = Mission;
            container["TotalTime"] = SerializationHelper.SerializeFloat(totalTime);
        }

        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);
            // Appending the mission to parameters lets the Mission property read it back.
            parameters.Add(container["Mission"]);
            totalTime = SerializationHelper.DeserializeFloat(container["TotalTime"]);
        }
    }
}
