/*
 * Repairs one room of a building. A worker is first walked into an empty repair slot. Progress
 * then accumulates with scaled game time while that worker is inside. Reaching the repair time
 * fires the finish events and returns the room to its normal damage state. Progress and the room
 * are saved, so a loaded repair resumes from its stored progress.
 */
using System.Collections.Generic;
using Base;
using FSM;
using UnityEngine;

namespace FieldHospital
{
    public class AIBehaviourRepair : AIBehaviourEngineeringTaskBase
    {
        private class Part_MoveToConstruction : Part<AIBehaviourRepair>
        {
            public override void Fire()
            {
                base.Fire();
                // With this cheat set, the part marks itself auto-complete and issues no move
                // order.
                if (DebugConsole.GetCheat("forceisstronk") > 0)
                {
                    AutoComplete = true;
                    return;
                }

                HolderSlot slot = Behaviour.Room.Building.Holder.FindEmptySlot(Behaviour.Worker, SlotType.Repair);
                Behaviour.OrderActor(BehaviourType.LeaveEnterHolder, Behaviour.Worker, null, Behaviour.Room.Building, slot);
            }
            public override bool IsFinished()
            {
                return ActorsBackToBehaviour;
            }

            public override void RareUpdate() { }
            public override void Update() { }
        }

        /// <summary>
        /// Part of behaviour that handles the repairing of building.
        /// </summary>
        private class Part_RepairLoop : Part<AIBehaviourRepair>
        {
            public override void Fire()
            {
                base.Fire();

                Behaviour.Room.Building.SetRoomVisualState(Behaviour.Room, BuildingEffectState.Repairing);
                Behaviour.TryProcessArrivalVO();
                SceneAudioManager.Play2DSound("FB_Upgrade_Start");
            }
            public override bool IsFinished()
            {
                return Behaviour.Progress >= 1f;
            }
            public override void RareUpdate() { }
            /// <summary>
            /// Runs every frame; IncreaseProgress calls FinishRepair once Progress reaches 1, which
            /// is also when IsFinished turns true.
            /// </summary>
            public override void Update()
            {
                Behaviour.IncreaseProgress();
            }
        }

        public override BehaviourType Type => BehaviourType.Repair;
        /// <summary>
        /// Fraction of RepairTime elapsed, for example 22.5 of 45 gives 0.5.
        /// </summary>
        public override float Progress => progress / RepairTime;
        /// <summary>
        /// Truncated to int, so RepairTime 45 with progress 12.6 gives 32.
        /// </summary>
        public override int TimeRemaining => (int)(RepairTime - progress);
        public int RepairTime { get; private set; }
        public string WorkState { get; private set; }
        public override string TaskType => "repair";

        private float progress;
        /// <summary>
        /// Point ten units above the building's position.
        /// </summary>
        public Vector3 BarPosition
        {
            get
            {
                return (Room.Building.transform.position + Vector3.up * 10f);
            }
        }

        public AIBehaviourRepair()
        {
            AddPart(new Part_MoveToConstruction());
            AddPart(new Part_RepairLoop());
        }
        protected override bool OnFire()
        {
            // Reset only outside a load, which keeps the value restored by
            // ApplyCustomSerializationData.
            if (!GameSave.LoadPending)
            {
                progress = 0.0f;
            }

            // Build time times 60 is truncated and then halved by integer division: 1.5 gives 90
            // and then 45, and 0.55 gives 33 and then 16.
            RepairTime = (int)(GameData.Buildings[Room.BuildingIDTier].build_time_float * 60f) / 2;

            return true;
        }
        protected override void OnDispose()
        {
            if (Worker != null)
                Worker.GetSideData<ActorSideDataWorker>().RepairTask = false;
        }

        /// <summary>
        /// Advances only while the worker is inside the room's building. Otherwise the room visual
        /// is cleared, WorkState reads onTheWay and the tick adds nothing.
        /// </summary>
        private void IncreaseProgress()
        {
            if (Worker == null || Worker.ActorContaining != Room.Building)
            {
                Room.Building.SetRoomVisualState(Room, BuildingEffectState.None);

                if (WorkState != "onTheWay")
                    WorkState = "onTheWay";

                return;
            }
            else
            {
                if (WorkState != "working")
                    WorkState = "working";
                Room.Building.SetRoomVisualState(Room, BuildingEffectState.Repairing);
            }

            float delta = DayTimeController.TimeFlowDeltaTime;
            // This cheat multiplies the time step by 20.
            if (DebugConsole.GetCheat("gustavethecyclone") > 0)
            {
                delta *= 20.0f;
            }

            progress += delta;

            if(Progress >= 1.0f)
            {
                FinishRepair();
            }
        }
        /// <summary>
        /// Notifies building and worker listeners, then clears the repairing visual and sets the
        /// room back to the normal damage state.
        /// </summary>
        private void FinishRepair()
        {
            Events.Building.Repair.OnFinish.Invoke(Room.Building);
            Events.Gameplay.Workers.OnTaskCompleted.Invoke(Room, TaskType, null);
            Room.Building.SetRoomVisualState(Room, BuildingEffectState.None);
            Room.SetDamageState(BuildingDamageState.Normal);
        }

        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);
            container["Progress"] = SerializationHelper.SerializeFloat(progress);
            container["Room"] = SerializationHelperFH.SerializeBuildingRoom(Room);
        }

        /// <summary>
        /// The saved room is appended to parameters after whatever the base call restored.
        /// </summary>
        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);
            progress = SerializationHelper.DeserializeFloat(container["Progress"]);
            parameters.Add(SerializationHelperFH.DeserializeBuildingRoom(container["Room"]));
        }
    }
}
