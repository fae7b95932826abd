/*
 * Two-actor prerequisite that passes for any non-null partner, with no other condition on either
 * human.
 */
using UnityEngine;

namespace FieldHospital
{
    public class SocialReactionPrerequisiteConversation : MultipleActorsSocialReactionPrerequisite
    {
        public override bool Meets(ActorHuman actorHuman, ActorHuman otherHuman)
        {
            return otherHuman != null;
        }
    }
}
