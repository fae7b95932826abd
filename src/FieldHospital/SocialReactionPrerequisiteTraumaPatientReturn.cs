/*
 * No-actor prerequisite that stores the short name of each human whose trauma reappears, and
 * passes once per stored entry.
 */
using System.Collections.Generic;

namespace FieldHospital
{
    public class SocialReactionPrerequisiteTraumaPatientReturn : NoActorsSocialReactionPrerequisite
    {
        private readonly List<string> traumaReappearActorNames = new List<string>();

        public SocialReactionPrerequisiteTraumaPatientReturn()
        {
            Events.Actors.States.OnReappearTrauma += ReappearTrauma;
        }

        private void ReappearTrauma(Actor actor)
        {
            if (actor is ActorHuman humanActor)
            {
                traumaReappearActorNames.Add(humanActor.ToStringShort());
            }
        }

        public override bool Meets()
        {
            // The body returns on its first iteration, so each call removes only the last entry;
            // three reappearances give three passes.
            for (var i = traumaReappearActorNames.Count - 1; i >= 0; i--)
            {
                traumaReappearActorNames.RemoveAt(i);
                return true;
            }

            return false;
        }
    }
}
