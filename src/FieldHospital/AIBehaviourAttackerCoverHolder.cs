/*
 * Sorts a holder's slots into depth levels by the sibling order of each slot's parent, then lets
 * callers pick a random free slot at a given depth and find the path spot that contains it. OnFire
 * builds the levels and collects the path spots, both of which the public lookups rely on, so it
 * must run before them. The single main-loop part never finishes and does nothing per frame.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Base;

namespace FieldHospital
{
    public class AIBehaviourAttackerCoverHolder : AIBehaviour
    {
        public override BehaviourType	 Type => BehaviourType.AttackerCover;

        public ActorHolder Holder => actors[0].Holder;

        private List<List<HolderSlot>> _covers = new List<List<HolderSlot>>();

        public int MaxDepth => _covers.Count;

        private SoldierPathSpot[] _pathPoints;

        public AIBehaviourAttackerCoverHolder()
        {
            AddPart(new Part_MainLoop());
        }
        
        
        protected override bool OnFire()
        {
           _pathPoints = Holder.GetComponentsInChildren<SoldierPathSpot>();
           
           var slots = new List<HolderSlot>();

           Holder.GetSlots(ref slots);
           // Negative sibling index gives descending order, so the parent that is last among its
           // siblings becomes depth 1; for parents at indices 0, 1 and 2, depth 1 holds the slots
           // under index 2.
           slots = slots.OrderBy(slot => -slot.transform.parent.GetSiblingIndex()).ToList();
           Transform parent = null;
           foreach (var slot in slots)
           {
              // A new level starts whenever the parent changes, so consecutive slots with the same
              // parent share one list.
              if (parent != slot.transform.parent)
              {
                 parent = slot.transform.parent;
                 _covers.Add(new List<HolderSlot>());
              }
              _covers[_covers.Count - 1].Add(slot);
           }
           return true;
        }

        protected override void OnDispose()
        {
            _covers.Clear();
        }

        public HolderSlot GetCoverAtDepth(int depth)
        {
            if (depth < 1)
                return null;
            
           // Depths beyond the deepest level are clamped to it.
           if (depth > _covers.Count)
              depth = _covers.Count;

           var cover = ObjectPool.GetFromGenericPool<List<HolderSlot>>();
           cover.AddRange(_covers[depth - 1]);

            HolderSlot answer = null;
            for (var index = 0; index < cover.Count; index++)
            {
                var slot = cover[index];
                // Occupied or reserved slots are dropped; index-- makes the loop recheck the
                // element that shifted into the removed position.
                if (slot.CountActorsInside() > 0 || slot.GetReserver() != null)
                {
                    cover.RemoveAt(index--);
                }
            }
           if (cover.Count > 0)
           {
              // Random.Range with integer bounds excludes the upper bound, so any remaining slot
              // can be picked; null is returned when none is free.
              answer = cover[Random.Range(0, cover.Count)];
           }
           
           return answer;
        }

        public SoldierPathSpot FindSpotOf(HolderSlot slot)
        {
           if (slot == null)
              return null;
            foreach (var spot in _pathPoints)
            {
                // Returns the first path spot that is the slot's own transform or one of its
                // ancestors.
                if (slot.transform.IsChildOf(spot.transform))
                    return spot;
            }

            return null;
        }
        
        private class Part_MainLoop : Part<AIBehaviourAttackerCoverHolder>
        {
            public override bool IsFinished()
            {
                return false;
            }

            public override void Update()
            {

            }

            public override void RareUpdate()
            {

            }
        }

    }
}
