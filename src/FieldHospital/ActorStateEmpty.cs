/*
 * Fallback effect of type "empty" that the factory returns for unrecognised state IDs. Every hook
 * does nothing, so such states only count down their time.
 */
using System.Collections.Generic;

namespace FieldHospital
{
    public class ActorStateEmpty : ActorStateEffect
    {
        public override string Type
        {
            get
            {
                return "empty";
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
