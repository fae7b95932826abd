/*
 * Orders humans by ascending Energy, delegating to the Energy value's own CompareTo.
 */
using System.Collections.Generic;

namespace FieldHospital
{
	class ActorHumanEnergyComparer : IComparer<ActorHuman> 
	{
        public int Compare(ActorHuman a1, ActorHuman a2)
        {
            return a1.Energy.CompareTo(a2.Energy);
        }
    }
}
