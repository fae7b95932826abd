/*
 * Groups quest bubbles by the object they sit on and spreads bubbles that share a building or
 * event position side by side on screen. Bubbles on a human are kept in a list but never given a
 * stacking offset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class BubbleQuestManager : Base.Singleton<BubbleQuestManager>
    {
        private Dictionary<object, List<BubbleQuestHandle>> bubbleHandlers;

        private float offsetStackable = 100;

        public BubbleQuestManager()
        {
            this.bubbleHandlers = new Dictionary<object, List<BubbleQuestHandle>>();
        }

        ~BubbleQuestManager()
        {
            this.bubbleHandlers.Clear();
        }

        public void AddBubble(object positionObject, BubbleQuestHandle handle)
        {
            if(!this.bubbleHandlers.ContainsKey(positionObject))
            {
                this.bubbleHandlers.Add(positionObject, new List<BubbleQuestHandle>());
            }

            this.bubbleHandlers[positionObject].Add(handle);
            if (!(positionObject is ActorHuman))
                this.RefreshPositions(this.bubbleHandlers[positionObject]);
        }

        /// <summary>
        /// Returns true only when the removed bubble was the last in its list, and false when it is
        /// not found. Any remaining bubbles are laid out again.
        /// </summary>
        public bool RemoveBubble(BubbleQuestHandle hanlde)
        {
            foreach (var values in this.bubbleHandlers)
            {
                if(values.Value.Contains(hanlde))
                {
                    values.Value.Remove(hanlde);
                    if(values.Value.Count > 0)
                    {
                        this.RefreshPositions(values.Value);
                    }

                    return values.Value.Count <= 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Centres the row around zero with offsetStackable pixels between bubbles: three bubbles
        /// get -100, 0 and 100, two get -50 and 50, and a single bubble gets 0 and leaves stacking
        /// mode.
        /// </summary>
        private void RefreshPositions(List<BubbleQuestHandle> bubbles)
        {
            float currentOffset = 0f;

            if (bubbles.Count >= 2)
            {
                currentOffset = 0f - ((float)(bubbles.Count - 1) * this.offsetStackable) / 2f;
            }

            if (bubbles.Count == 1)
            {
                bubbles[0].SetStackMemberValue(currentOffset, false);
                return;
            }

            foreach (var newBubble in bubbles)
            {
                newBubble.SetStackMemberValue(currentOffset);

                currentOffset += offsetStackable;
            }
        }
    }

}
