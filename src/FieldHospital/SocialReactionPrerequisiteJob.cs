/*
 * Passes when the human's JobNoTier equals any listed job name; the names are copied into a new
 * list, and an empty list never passes.
 */
using System.Collections.Generic;
using System.Linq;

namespace FieldHospital
{
    public class SocialReactionPrerequisiteJob : SingleActorSocialReactionPrerequisite
    {
        private readonly List<string> jobs;

        public SocialReactionPrerequisiteJob(string[] actorJobs)
        {
            jobs = new List<string>();
            jobs.AddRange(actorJobs);
        }

        public override bool Meets(ActorHuman actorHuman)
        {
            return jobs.Any(j => j == actorHuman.JobNoTier);
        }
    }
}
