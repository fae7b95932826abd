using System.Collections.Generic;

namespace FieldHospital
{
    public class ActorStateEmergencyTravel : ActorStateEffect
    {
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
            Events.UI.Timeline.OnAddActorState.Invoke(HUDTimeline.TimelineMarkerType.rehabEnd, Vehicle, "emergencyTravel");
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
            Events.UI.Timeline.OnAddActorState.Invoke(HUDTimeline.TimelineMarkerType.rehabEnd, Vehicle, "emergencyTravel");
        }

    }
}
