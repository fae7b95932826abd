/*
 * Marks a vehicle actor with an "emergencyTravel" state by adding a rehabEnd-type marker for it to
 * the HUD timeline. This is done both when the state fires and when its saved data is applied, so
 * a loaded game shows the marker too.
 */
using System.Collections.Generic;
using static FieldHospital.Events;

namespace FieldHospital
{
    public class ActorStateEmergencyTravel : ActorStateEffect
    {
        /// <summary>
        /// The cast yields null for actors that are not an ActorVehicle, and that value is passed
        /// on to the timeline event.
        /// </summary>
        private ActorVehicle Vehicle { get { return Actor as ActorVehicle; } }

        public override string Type
        {
            get
            {
                return "emergencyTravel";
            }
        }

        protected override void OnFire(List<string> parameters)
        {
            UI.Timeline.OnAddActorState.Invoke(HUDTimeline.TimelineMarkerType.rehabEnd, Vehicle, "emergencyTravel");
        }

        protected override void OnDispose()
        {
            
        }

        protected override void OnRareUpdate(int count)
        {
        }

        public override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);
            UI.Timeline.OnAddActorState.Invoke(HUDTimeline.TimelineMarkerType.rehabEnd, Vehicle, "emergencyTravel");
        }

    }
}
