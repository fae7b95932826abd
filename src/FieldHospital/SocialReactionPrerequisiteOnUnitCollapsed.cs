/*
 * Two-actor prerequisite that records every human reported as collapsed, then passes once per
 * record when that human is checked, whatever the partner.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital
{
    public class SocialReactionPrerequisiteOnUnitCollapsed : MultipleActorsSocialReactionPrerequisite
    {
        private List<ActorHuman> actors = new List<ActorHuman>();

        public SocialReactionPrerequisiteOnUnitCollapsed()
        {
            Events.Actors.States.OnActorCollapsed += OnUnitCollapsed;
        }

        public override void OnDestroy()
        {
            Events.Actors.States.OnActorCollapsed -= OnUnitCollapsed;
        }

        private void OnUnitCollapsed(ActorHuman human)
        {
            actors.Add(human);
        }

        public override bool Meets(ActorHuman actor, ActorHuman actor2)
        {
            if (!actors.Contains(actor))
            {
                return false;
            }

            // Remove drops one record, so a human that collapsed twice passes twice; in
            // CheckIfAllPrerequisiteMet the partner is the first actor checked.
            actors.Remove(actor);
            return true;
        }
    }
}
