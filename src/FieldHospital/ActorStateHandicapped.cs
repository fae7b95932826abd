/*
 * Effect stored under the "disability" type, which the factory maps to this class. It adds no
 * behaviour, leaving only the base timing and pooling.
 */
using System.Collections.Generic;

namespace FieldHospital
{
    public class ActorStateHandicapped : ActorStateEffect
    {
        public override string Type
        {
            get
            {
                return "disability";
            }
        }

        protected override void OnFire(List<string> parameters)
        {
        }

        protected override void OnDispose()
        {

        }

        protected override void OnRareUpdate(int count)
        {
        }

    }
}
