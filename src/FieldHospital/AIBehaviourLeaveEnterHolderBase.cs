/*
 * Moves a human actor out of whatever holds it, through movement parts supplied by a subclass, and
 * into a destination holder or slot, as parts that run in a fixed order: exit, movement, enter.
 * The destination holder comes from the first side target, and a room or slot comes from the first
 * parameter. OnFire resolves and reserves a slot, which the exit and enter parts then read. On
 * leaving and on arriving, a numeric actor parameter gates a one-off voice line chosen by job and
 * building type. The slot or room is written to save data, and on load a restored slot is reserved
 * again.
 */
using Base;
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    /// Base behaviour which actors often use to leave holders and then later enter them back again. Cannot be used on its own.
    /// </summary>
    /// Vanilla implementation of any 'leave and enter' being implemented the least painful way available was unreasonablly complicated, 
    /// so here is the simplified version
    public abstract class AIBehaviourLeaveEnterHolderBase : AIBehaviour
    {
        /// <summary>
        /// Destination slot, resolved in OnFire or restored on load. The enter part uses it to
        /// place the actor. Null means the actor enters into any worker slot, and it is cleared on
        /// dispose.
        /// </summary>
        public HolderSlot Slot;

        /// <summary>
        /// Called from the base constructor, between the exit and enter parts, so the parts it adds
        /// run in between. It runs before the subclass constructor body, so it must not depend on
        /// anything set there.
        /// </summary>
        protected abstract void AddMovementPart();

        /// <summary>
        /// The destination holder, taken from the first side target; null when there are none.
        /// </summary>
        public ActorHolder Holder
        {
            get
            {
                if (sideTargets.Count <= 0)
                    return null;
                return sideTargets[0].Holder;
            }
        }

        /// <summary>
        /// Null when the first actor is not an ActorHuman; several methods below dereference it
        /// without a check.
        /// </summary>
        protected ActorHuman Human => actors[0] as ActorHuman;

        /// <summary>
        /// Null when the first parameter is missing or is a slot or spline instead of a room.
        /// </summary>
        protected BuildingRoom Room
        {
            get
            {
                if (parameters.Count <= 0)
                    return null;
                return parameters[0] as BuildingRoom;
            }
        }

        /// <summary>
        /// The holder's building takes precedence, then the room's building, then null. The arrival
        /// voice line is chosen from this.
        /// </summary>
        public ActorBuilding Building
        {
            get
            {
                if (Holder != null)
                    return Holder.Building;
                if (Room != null)
                    return Room.Building;
                return null;
            }
        }

        /// <summary>
        /// Part positions act as ids starting from zero. The exit part is 0, the subclass's
        /// movement parts follow, and the enter part comes last. Child-part callbacks in subclasses
        /// key on these positions.
        /// </summary>
        public AIBehaviourLeaveEnterHolderBase()
        {
            AddPart(new Part1_Exit());
            AddMovementPart();
            AddPart(new Part3_Enter());
        }

        /// <summary>
        /// Refuses to start when the actor is already inside the destination holder and either no
        /// destination parameter is given or the actor already sits in the requested room or slot.
        /// Otherwise it resolves and reserves a slot and returns true.
        /// </summary>
        protected override bool OnFire()
        {
            // Security for repeatedly activating the behaviour
            if (Holder != null && Holder.IsActorInside(Human))
            {
                if (parameters.Count == 0) //Must have destination to use
                    return false;
                if (Room != null && Room.IsActorInside(Human)) //Actor already home
                    return false;
                if (parameters[0] is HolderSlot slot && slot.IsActorInside(Human)) //Actor already home
                    return false;
            }

            if (parameters.Count > 0)
            {
                // A slot passed directly wins; otherwise a worker slot is looked up in the room.
                // With neither, Slot stays null.
                Slot = parameters[0] as HolderSlot;
                if (Slot == null && Room != null)
                    Slot = Room.FindSlotForActor(Human, SlotType.Worker, false, "", true);

                // Reserving here claims the slot for this actor before any movement starts.
                if (Slot != null)
                    Slot.Reserve(Human);
            }

            return true;
        }

        protected override void OnDispose()
        {
            // Clears the chosen slot reference when the behaviour is disposed.
            Slot = null;
        }

        /// <summary>
        /// Plays at most one line per call, driven by the actor parameter. A value of 0 means
        /// nothing is pending. A value of 1 while leaving sets it to 2.1 and plays the on-the-way
        /// line. A value of 2 while arriving sets it to 0 and plays the arrival line.
        /// </summary>
        private void TryProcessAssignentChangeVO(bool isLeaving)
        {
            // The int cast drops any fraction, so a stored 2.1 would read as 2 here and match the
            // arrival branch.
            int value = (int)Human.GetParam("VO_AssignmentChanged");
            if (value == 0)
            {
                return;
            }

            // Say "On the way".
            if (value == 1 & isLeaving)
            {
                // Moves the state on, so a repeated departure plays nothing and the next arrival
                // can play its line.
                Human.SetParamModifier("VO_AssignmentChanged", 2.1f);

                string voice = GetVOForAssignmentChange(isLeaving);
                // Some jobs and buildings have no line, so a null or empty name plays nothing.
                if (!string.IsNullOrEmpty(voice))
                {
                    SceneAudioManager.Play2DSound(voice);
                }
                return;
            }

            // Say "Arrived".
            if (value == 2 && !isLeaving)
            {
                // Back to 0, so no further lines play until the parameter is raised again.
                Human.SetParamModifier("VO_AssignmentChanged", 0f);

                string voice = GetVOForAssignmentChange(isLeaving);
                if (!string.IsNullOrEmpty(voice))
                {
                    SceneAudioManager.Play2DSound(voice);
                }
            }
        }

        /// <summary>
        /// Leaving gives the job's on-the-way line. Arriving switches on the destination building's
        /// TypeNoTier. The result is null for other jobs, unlisted building types, or no building.
        /// Example: a nurse arriving at a rehab_tent gets FB_Nurse_ArriveRehab.
        /// </summary>
        private string GetVOForAssignmentChange(bool isLeaving)
        {
            // Implementation wise it's not great but it keeps the amount and complexity of edits at the time to a minimum...

            if (Human.IsJob("medic"))
            {
                if (isLeaving)
                {
                    return "FB_Medic_OnTheWay";
                }
                else
                {
                    // Building is null when neither a holder nor a room is set, so no arrival line
                    // can be chosen.
                    if (Building == null)
                    {
                        return null;
                    }
                    string typeNoTier = Building.TypeNoTier;
                    if (typeNoTier != null)
                    {
                        switch (typeNoTier) 
                        {
                            case "admission_tent":
                                return "FB_Medic_ArriveCCS";
                            case "cemetery":
                                return "FB_Medic_ArriveCemetery";
                            case "casualty_clearing_station":
                                return "FB_Medic_ArriveADS";
                        }
                    }
                }
            }
            else if (Human.IsJob("nurse"))
            {
                if (isLeaving)
                {
                    return "FB_Nurse_OnTheWay";
                }
                else
                {
                    if (Building == null)
                    {
                        return null;
                    }
                    string typeNoTier = Building.TypeNoTier;
                    if (typeNoTier != null)
                    {
                        switch (typeNoTier)
                        {
                            case "admission_tent":
                                return "FB_Nurse_ArriveCCS";
                            case "hospital_surgical_ward":
                                return "FB_Nurse_ArriveHospital";
                            case "rehab_tent":
                                return "FB_Nurse_ArriveRehab";
                        }
                    }
                }
            }
            else if (Human.IsJob("engineer"))
            {
                if (isLeaving)
                {
                    return "FB_Engineer_OnTheWay";
                }
                else
                {
                    if (Building == null)
                    {
                        return null;
                    }
                    string typeNoTier = Building.TypeNoTier;
                    if (typeNoTier != null)
                    {
                        switch (typeNoTier)
                        {
                            case "pharmacy":
                                return "FB_Engineer_ArrivePharmacy";
                            case "engineering_depot":
                                return "FB_Engineer_EngiDepot";
                        }
                    }
                }
            }

            // Vanilla or unsupported building/job type.
            return null;
        }

        /// <summary>
        /// Writes only one of the two entries: the slot if set, otherwise the room. The holder
        /// itself is not written here.
        /// </summary>
        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);

            if (Slot)
            {
                container["Slot"] = SerializationHelperFH.SerializeHolderSlot(Slot);
            }
            else if (Room)
            {
                container["Room"] = SerializationHelperFH.SerializeBuildingRoom(Room);
            }
        }

        /// <summary>
        /// A saved room is appended to parameters. Room only reads parameters[0], so the appended
        /// room is found only if parameters is empty at this point.
        /// </summary>
        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);

            if (container.TryGetValue("Slot", out var slotData))
            {
                Slot = SerializationHelperFH.DeserializeHolderSlot(slotData);
                if (Slot)
                {
                    // Reserves the restored slot for the actor, as OnFire does when the behaviour
                    // first starts.
                    Slot.Reserve(Human);
                }
            }
            else if (container.TryGetValue("Room", out var roomData))
            {
                parameters.Add(SerializationHelperFH.DeserializeBuildingRoom(roomData));
            }
        }

        /// <summary>
        /// Takes the actor out of whatever contains it, then finishes at once. It returns early
        /// when the actor is not contained. It also returns early when the actor is already in the
        /// destination holder and either no slot is set or the slot is not an outside one.
        /// </summary>
        private class Part1_Exit : Part<AIBehaviourLeaveEnterHolderBase>
        {
            public override void Fire()
            {
                base.Fire();
                Behaviour.TryProcessAssignentChangeVO(true);
                // Completes on its own; IsFinished also returns true, so this part never waits.
                AutoComplete = true;

                var containingActor = Behaviour.Human.ActorContaining;
                if (containingActor == null)
                {
                    return; // Spawned colonist.
                }
                else if (Behaviour.Holder != null && Behaviour.Holder.Actor == containingActor)
                {
                    if (Behaviour.Slot == null)
                    {
                        return; // From same building to same building, slot is irrelevant.
                    }
                    else if (!Behaviour.Slot.IsOutside)
                    {
                        return; // Already on the right spot.
                    }
                }

                // Only used when the containing building cannot handle being left from specific slot.
                Vector3 leavePos;
                // Leave position, in order of choice: the actor's current slot when it is an
                // outside one; the actor's own position when there is no destination holder;
                // otherwise the destination holder's position.
                var heldSlot = containingActor.Holder.GetActorsSlot(Behaviour.Human);
                if (heldSlot && heldSlot.IsOutside)
                {
                    leavePos = heldSlot.transform.position;
                }
                else if (Behaviour.Holder == null)
                {
                    leavePos = Behaviour.Human.transform.position;
                }
                else
                {
                    leavePos = Behaviour.Holder.transform.position;
                }

                containingActor.Holder.ActorLeave(Behaviour.Human, true, leavePos);
                // This applies only when the actor leaves the same holder it is headed into, which
                // happens when it stands in an outside slot. The chosen slot is then reserved
                // again after ActorLeave.
                if (containingActor.Holder == Behaviour.Holder && Behaviour.Slot)
                {
                    // Patient needs the same destination pod for the laundary cart.
                    Behaviour.Slot.Reserve(Behaviour.Human);
                }
            }

            public override bool IsFinished()
            {
                return true;
            }

            public override void Update()
            {

            }

            public override void RareUpdate()
            {

            }
        }

        /// <summary>
        /// Puts the actor into the destination holder: into the chosen slot if one is set,
        /// otherwise into a worker slot. With no holder it does nothing.
        /// </summary>
        private class Part3_Enter : Part<AIBehaviourLeaveEnterHolderBase>
        {
            public override void Fire()
            {
                base.Fire();
                Behaviour.TryProcessAssignentChangeVO(false);
                AutoComplete = true;

                if (Behaviour.Holder == null)
                {
                    // Nowhere to go - work here I guess.
                    return;
                }
                else if (Behaviour.Slot == null)
                {
                    Behaviour.Holder.ActorEnter(Behaviour.Human, SlotType.Worker);
                }
                else
                {
                    Behaviour.Holder.ActorEnter(Behaviour.Human, Behaviour.Slot, false);
                }
            }

            public override bool IsFinished()
            {
                // Waits until the holder reports the actor inside, so the behaviour ends only once
                // entry has taken effect.
                return Behaviour.Holder.IsActorInside(Behaviour.Human);
            }

            public override void Update() 
            {

            }

            public override void RareUpdate()
            {

            }
        }
    }
}
