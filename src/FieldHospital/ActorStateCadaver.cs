/*
 * A state effect of type "cadaver" that adds no behaviour: firing, disposal and periodic updates
 * do nothing, so only the base timing and pooling apply.
 */
using System.Collections.Generic;

namespace FieldHospital
{
    public class ActorStateCadaver : ActorStateEffect
    {
        public override string Type
        {
            get
            {
                return "cadaver";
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
