/*
 * Drives an engineering task that upgrades one building room. The constructor registers three
 * parts in this order: walking to the building, the build loop that accumulates progress, and the
 * step that completes the upgrade. The room and the upgrade task type live in the shared
 * parameters list, the room first and the task type at index 1. Saving writes both values, and
 * loading rebuilds them in that same order before the room's visual state is restored.
 */
using Base;
using Base.Serialization;
using System.Collections.Generic;
using UnityEngine;

using static FieldHospital.Events;
namespace FieldHospital
{
    public class AIBehaviourConstructRoom : AIBehaviourEngineeringTaskBase
    {
        private BuildingRoom _engiDepot;
        public override BehaviourType Type => BehaviourType.ConstructRoom;
        protected override MainActorType MainActorImportanceType => MainActorType.AnyImportant;
        public override int ListingPriority => 3000;

        /// <summary>
        /// Gives the upgrade key used for progress and completion. It is null when fewer than two
        /// parameters exist or when the second entry is not a string.
        /// </summary>
        public override string TaskType
        {
            get
            {
                if (parameters.Count >= 2)
                {
                    return parameters[1] as string;
                }
                return null;
            }
        }

        public AIBehaviourConstructRoom():base()
        {
            AddPart(new Part_MoveToConstruction());
            AddPart(new Part_ConstructLoop());
            AddPart(new Part_FinishConstruction());
        }

        protected override bool OnFire()
        {
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            _engiDepot = player.Actors.FindBuildingRoom("engineering_depot");

            return true;
        }

        protected override void OnDispose()
        {
        }

        #region Serialization


        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            container["Room"] = Room.BuildingID;
            container["TaskType"] = TaskType;
        }

        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);

            // The order of these two Adds matters, because TaskType reads index 1.
            parameters.Add(Building.FindRoom(container["Room"]));
            parameters.Add(container["TaskType"]);

            // Restores the repairing visual after a load, without replaying the start sound.
            SetRoomState(false);
        }

        #endregion


        /// <summary>
        /// Marks the room as under repair. The sound is skipped when the call comes from loading a
        /// save.
        /// </summary>
        public void SetRoomState(bool playSound = true)
        {
            Building.SetRoomVisualState(Room, BuildingEffectState.Repairing);
            if (playSound)
            {
                SceneAudioManager.Play2DSound("FB_Upgrade_Start");
            }
        }

        private class Part_MoveToConstruction : Part<AIBehaviourConstructRoom>
        {
            public override void Fire()
            {
                base.Fire();

                // With the forceisstronk cheat active and a worker assigned, the room goes
                // straight to its repairing state and the part auto-completes without any walking.
                if (DebugConsole.GetCheat("forceisstronk") > 0 && Behaviour.Worker != null)
                {
                    Behaviour.SetRoomState(Behaviour.Worker);
                    AutoComplete = true;
                    return;
                }
            }

            public override bool IsFinished()
            {
                // Arrival means any human actor of this behaviour is contained by the building;
                // only the first one found triggers the room state change.
                for (int i = 0; i < Behaviour.actors.Count; i++)
                {
                    if ((Behaviour.actors[i] as ActorHuman)?.ActorContaining == Behaviour.Building)
                    {
                        Behaviour.SetRoomState(Behaviour.actors[i]);
                        return true;
                    }
                }

                return false;
            }

            public override void RareUpdate()
            {
            }

            public override void Update()
            {
            }
        }

        private class Part_ConstructLoop: Part<AIBehaviourConstructRoom>
        {
            public override void Fire()
            {
                base.Fire();
                Behaviour.TryProcessArrivalVO();
            }
            public override void Dispose()
            {
                base.Dispose();
                // Clears the repairing visual on teardown. Unlike Building.SetRoomVisualState,
                // this uses the Try variant.
                Behaviour.Building.TrySetRoomVisualState(Behaviour.Room, BuildingEffectState.None);
            }

            public override bool IsFinished()
            {
                // Compared against 1, so progress is read as a fraction that completes at 1.
                return Behaviour.Room.GetUpgradeProgressPercent(Behaviour.TaskType) >= 1;
            }

            public override void RareUpdate()
            {
                // Drains stat 1 only from humans still running this behaviour. The cost is the
                // job's energy-loss value scaled by STAT_RESOLUTION and truncated to an int. If
                // the value were 0.05 with a resolution of 100, each tick would remove 5.
                for (int i = Behaviour.actors.Count - 1; i >= 0; i--)
                {
                    Actor actor = Behaviour.actors[i];
                    if (actor is ActorHuman human && actor.CurrentBehaviour is AIBehaviourConstructRoom)
                    {
                        human.ChangeStat(1, -(int)(GameData.Shifts.job_construct.enegy_loss_float * Actor.STAT_RESOLUTION));
                    }
                }
            }

            public override void Update()
            {
                // Progress per frame is game-time delta times the room's build modifier for the
                // current actors. For example, a delta of 0.02 with a modifier of 1.5 gives 0.03,
                // and the bobdabuilder cheat raises that to 1.8.
                float progressDelta = DayTimeController.TimeFlowDeltaTime;
                progressDelta *= Behaviour.Room.GetBuildingProgressMod(Behaviour.actors, Behaviour, true);

                if (DebugConsole.GetCheat("bobdabuilder") != 0)
                {
                    progressDelta *= 60;
                }

                Behaviour.Room.IncreaseConstructionProgress(Behaviour.TaskType, progressDelta);
            }
        }

        private class Part_FinishConstruction: Part<AIBehaviourConstructRoom>
        {
            public override void Fire()
            {
                base.Fire();
                // Completion runs once on Fire. IsFinished returns true right away, so this part
                // does no per-frame work.
                Behaviour.Room.FinishConstruction(Behaviour.TaskType);
                SceneAudioManager.Play2DSound("FB_Upgrade_End");
            }

            public override bool IsFinished()
            {
                return true;
            }

            public override void RareUpdate()
            {
            }

            public override void Update()
            {
            }
        }
    }
}
