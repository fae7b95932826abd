/*
 * Marks a building actor with an "emergency" state by adding a rehabEnd-type marker for it to the
 * HUD timeline. This happens when the state fires and again when its saved data is applied, so the
 * marker also appears after loading.
 */
using System.Collections.Generic;
using static FieldHospital.Events;

namespace FieldHospital
{
    public class ActorStateEmergency : ActorStateEffect
    {
        /// <summary>
        /// The cast yields null when the actor is not an ActorBuilding, and that null is what the
        /// timeline event receives.
        /// </summary>
        private ActorBuilding Building { get { return Actor as ActorBuilding; } }

        public override string Type
        {
            get
            {
                return "emergency";
            }
        }

        protected override void OnFire(List<string> parameters)
        {
            UI.Timeline.OnAddActorState.Invoke(HUDTimeline.TimelineMarkerType.rehabEnd, Building, "emergency");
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
            UI.Timeline.OnAddActorState.Invoke(HUDTimeline.TimelineMarkerType.rehabEnd, Building, "emergency");
        }

    }
}
