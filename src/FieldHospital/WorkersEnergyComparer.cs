/*
 * Orders actors by descending energy. For energies 80 and 50, Compare returns -1, so the 80-energy
 * actor sorts first; equal energies return 0.
 */
using System.Collections.Generic;

namespace FieldHospital
{
    internal class WorkersEnergyComparer : IComparer<ActorHuman>
    {
        public int Compare(ActorHuman x, ActorHuman y)
        {
            int a = x.Energy;
            int b = y.Energy;
            if (a <= b)
            {
                if (a >= b)
                    return 0;
                return 1;
            }

            return -1;
        }
    }
}
