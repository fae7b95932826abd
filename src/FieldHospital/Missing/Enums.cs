/*
 * Small shared game types: enums for AI behaviours, building shifts, states and production, jobs
 * and emergencies, an extension that forwards a stat enum as an int, player ids, the post-rehab
 * decision and an assignment record. Several enums give alias names to one value, so those names
 * compare equal.
 */
namespace FieldHospital
{
    // Values follow AIBehaviourFactory; the factory pools by (int)type, so they stay contiguous from 0.
    public enum BehaviourType
    {
        /// <summary>
        /// Null is 0, the value of an unset field.
        /// </summary>
        Null,
        LeaveEnterHolder,
        Carry,
        Operate,
        Rehab,
        AdmissionTentLoop,
        DefendPosition,
        AttackPlayer,
        ClaimSlotInHolder,
        Scout,
        ProductionBuilding,
        AwaitingOrders,
        HospitalLoop,
        GraveyardLoop,
        Ambulance,
        UpgradeSlot,
        BarracksLoop,
        WaitUntillEmpty,
        MoveTo,
        AttackTarget,
        ScoutingLoop,
        IdentifyWounded,
        RestingPlaceLoop,
        WaitForTime,
        MoveBySpline,
        Repair,
        ConstructRoom,
        UpgradeRoom,
        AttackTargetMelee,
        DefensivePointLoop,
        GlobalMapMove,
        LeaveEnterHolderSplines,
        KitchenLoop,
        EnemyFlee,
        GlobalMapDepot,
        MoveAndDispose,
        Warehouse,
        WaitUntilNotEmpty,
        TrainStation,
        LerpTo,
        CarryDummy,
        EmergencyMeasure,
        EmergencyTruck,
        CasualtyClearingStation,
        AttackerCover,
        LeaveEnterHolderSplinesWithLerp,
        DespawnByTrain,
        /// <summary>
        /// Last of 48 values, so it is 47; inserting a value before it shifts every later number
        /// and what stored or pooled ints mean.
        /// </summary>
        ScoutingLocation
    }

    public enum BuildingShiftType
    {
        Shift24H,
        Shift12H,
        Shift8H
    }

    public enum BuildingDamageState
    {
        Normal,
        Damaged,
        Removed,
        /// <summary>
        /// Undamaged and Working equal Normal (0), so a switch cannot have separate cases for them.
        /// </summary>
        Undamaged = Normal,
        Working = Normal
    }

    public enum BuildingEffectState
    {
        None,
        Working,
        Repairing,
        Construction
    }

    public enum BuildingVisualState
    {
        /// <summary>
        /// One numbering for three groups marked by their prefixes: DMG_ values 0 to 1, EFF_ 2 to
        /// 5, Tier_ 6 to 8.
        /// </summary>
        DMG_None,
        DMG_Damaged,
        EFF_None,
        EFF_Working,
        EFF_Repairing,
        Tier_Unbuilt,
        Tier_1,
        Tier_2,
        Tier_3
    }

    public enum BuildingProductionType
    {
        Admission,
        CCS,
        Cemetery,
        EngineersDepot,
        HospitalSurgical,
        Pharmacy,
        RehabTent
    }

    public enum AssignableJobType
    {
        Medic,
        Nurse,
        Engineer
    }

    public enum EmergencyType
    {
        Negative,
        Positive,
        /// <summary>
        /// Complication equals Negative (0) and Simplification equals Positive (1).
        /// </summary>
        Complication = Negative,
        Simplification = Positive
    }

    public static class ActorStatTypeExtensions
    {
        public static void ChangeStat(this Actor actor, ActorStatType stat, int change, bool force = false, bool setOnlyRawValue = false)
        {
            // Casts the enum to its int and forwards all flags unchanged to Actor's int overload.
            actor.ChangeStat((int)stat, change, force, setOnlyRawValue);
        }
    }

    public static class PlayerID
    {
        /// <summary>
        /// Constants are compiled into the code that uses them.
        /// </summary>
        public const int Human = 0;
        public const int Enemy = 1;
    }
}

namespace FieldHospital
{
    using System.Collections.Generic;

    // Same values as RehabTableManager.CardBoxType, which is what "PostRehabDecision" holds.
    public enum EPostDecision
    {
        /// <summary>
        /// Declaration order fixes the ints, Pending 0 to Release 3, so the order must stay as it
        /// is.
        /// </summary>
        Pending,
        Join,
        HQ,
        Release
    }

    public class Assigment
    {
        public string job;
        public string key;
        public List<ActorHuman> workers;
        public HUDTaskView.AssignType assignType;
        public HUDTaskView.AssignType unitAssign;
    }
}
