/*
 * Orders humans who are inside holders by the ActorNeverVisible flag of their slot, so that false
 * comes before true.
 */
using System;
using System.Collections.Generic;

namespace FieldHospital {
    public class ActorHolderVisibleComparer : IComparer<ActorHuman> {
        public int Compare(ActorHuman a1, ActorHuman a2) {
            var slotA1 = a1.ActorContaining.Holder.GetActorsSlot(a1);
            var slotA2 = a2.ActorContaining.Holder.GetActorsSlot(a2);

            // Both actors must have a containing actor, and bool.CompareTo sorts false before
            // true.
            return slotA1.ActorNeverVisible.CompareTo(slotA2.ActorNeverVisible);
        }
    }

}
