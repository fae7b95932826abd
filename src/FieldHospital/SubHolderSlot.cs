/*
 * A child placement point of a HolderSlot with its own override animation list and tier
 * transforms. The parent collects and indexes these in Awake, marks one as chosen through
 * SwitchChoosenState and plays its animations through AnimationHashes; likedSubSlot names a
 * partner that the parent's random pick tries to match.
 */
using System;
using UnityEngine;
using Base;
using static FieldHospital.HolderSlot;

namespace FieldHospital
{
    public class SubHolderSlot : MonoBehaviour
    {
        public int Index { get; private set; }
        /// <summary>
        /// The parent prefers this sub-slot only while its liked sub-slot is active and chosen.
        /// </summary>
        public SubHolderSlot likedSubSlot;
        public AnimationStateType[] animations;

        private int[] _overrideAnimationHashes;
        private bool isChoosen;
        private HolderSlot parent;

        public bool IsChoosen => isChoosen;
        public int[] AnimationHashes => _overrideAnimationHashes;

        [SerializeField] private Transform[] tierParents;

        private void Awake()
        {
            isChoosen = false;
            parent = GetComponentInParent<HolderSlot>();

            // "---" stores -1 so indices stay aligned with animations; HolderSlot skips -1 when
            // setting or clearing bools.
            _overrideAnimationHashes = new int[animations.Length];
            for (int i = 0; i < animations.Length; i++)
            {
                if (animations[i].animation == "---")
                {
                    _overrideAnimationHashes[i] = -1;
                    continue;
                }
                _overrideAnimationHashes[i] = Animator.StringToHash(animations[i].animation);
            }
        }

        /// <summary>
        /// Asks the parent to move the chosen role and child transforms elsewhere before this
        /// object is disabled.
        /// </summary>
        public void PrepareSlotToDisable()
        {
            //Disabling subslots will kick out the patients inside, inturn disabling animations, so this should not be disabled prematurely!
            if(parent) parent.TryDisableSubSlot(this);
        }
        public void SwitchChoosenState(bool state)
        {
            isChoosen = state;
        }

        public void AssignIndex(int index)
        {
            Index = index;
        }

        /// <summary>
        /// Moves only when tierParents holds a transform for that tier, matching
        /// HolderSlot.SetUpgradeTier.
        /// </summary>
        public void SetUpgradeTier(int tier)
        {
            if (tierParents != null && tierParents.Length > tier && tierParents[tier] != null)
            {
                transform.position = tierParents[tier].position;
                transform.rotation = tierParents[tier].rotation;
            }
        }
    }
}
