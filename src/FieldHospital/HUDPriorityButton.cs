using Base;
using UnityEngine;

namespace FieldHospital
{
    /// <summary>
    /// Button to change an element's priority level.
    /// Also represents one type of priority of 3.
    /// </summary>
    [RequireComponent(typeof(HUDButton))]
    public class HUDPriorityButton : MonoBehaviour
    {
        /// <summary>
        /// Key into Actor.Priorities. Each button in an element needs its own tag.
        /// </summary>
        [SerializeField] private string priorityTag;
        [SerializeField] private GameObject[] prioritySprites;

        /// <summary>Which of the three priorities is this about</summary>
        public string PriorityTag => priorityTag;
        
        /// <summary>What priority is this currently at?</summary>
        public int Priority { get; private set; }

        /// <summary>It's button</summary>
        public HUDButton Button { get; private set; }

        private HUDPriorityElement parentElement;

        private void Awake()
        {
            Button = GetComponent<HUDButton>();
            parentElement = GetComponentInParent<HUDPriorityElement>();

            // Priority is 0 here, so sprite 0 is hidden first. The configured base value must be a
            // valid sprite index.
            SetPrioritySprite(GameConsts.Int("priority_base_value"));
        }
        
        /// <summary>Change priority level by 1, wrapping back to zero after the last one</summary>
        public void ChangePriority()
        {
            // Example with 3 sprites: 0 -> 1 -> 2 -> 0.
            int newPrio = Priority + 1;

            if (newPrio >= prioritySprites.Length)
            {
                newPrio = 0;
            }
            
            // The sprite is updated first, because RefreshPriorities reads Priority from every
            // button.
            SetPrioritySprite(newPrio);
            
            // Refresh priorities of actor assigned
            parentElement.RefreshPriorities();
        }

        /// <summary>Set priority level, and change sprite as such</summary>
        public void SetPrioritySprite(int spriteIndex)
        {
            // De select old sprite
            prioritySprites[Priority].SetActive(false);
            
            // Select new one
            prioritySprites[spriteIndex].SetActive(true);
            
            // Mark new state
            Priority = spriteIndex;
        }
    }
}
