/*
 * Priority row for one actor: its HUDPriorityButton children show the actor's priority per tag and
 * write changes back to the actor's Priorities map. Values flow in through SetPriorities when an
 * actor is assigned. They flow out through RefreshPriorities, which
 * HUDPriorityButton.ChangePriority calls after each change.
 */
namespace FieldHospital
{
    /// <summary>
    /// A HUDElement used to represent an actor's priority system. 
    /// </summary>
    public class HUDPriorityElement : HUDPanelElementActor
    {
        public HUDPriorityButton[] Buttons { get; private set; }
        
        // == COMPONENT(S) ==
        
        private void Awake()
        {
            // HUDPanel.RefreshNavigation links button j of each element to button j of the
            // neighbouring elements, so every element in a panel needs the same button count and
            // order.
            Buttons = GetComponentsInChildren<HUDPriorityButton>();
        }

        // == INIT ==
        public override void Initialize(HUDPanelView parentView)
        {
            base.Initialize(parentView);

            // Initialize buttons
            for (int i = 0; i < Buttons.Length; i++)
            {
                Buttons[i].Button.Initialize();
            }
        }

        protected override void OnActorAssigned()
        {
            base.OnActorAssigned();
            
            // Runs after base has made the button interactable and cleared the highlight.
            SetPriorities();
        }

        /// <summary>
        /// Use this human's priorities to set the priority buttons sprites correctly
        /// </summary>
        public void SetPriorities()
        {
            for (int i = 0; i < Buttons.Length; i++)
            {
                HUDPriorityButton button = Buttons[i];

                // Tags missing from the actor keep whatever priority the button already shows.
                if (Actor.Priorities.ContainsKey(button.PriorityTag))
                {
                    button.SetPrioritySprite(Actor.Priorities[button.PriorityTag]);
                }
            }
        }

        /// <summary>
        /// Set the priority buttons selected to the human's priorities.
        /// </summary>
        public void RefreshPriorities()
        {
            for (int i = 0; i < Buttons.Length; i++)
            {
                HUDPriorityButton button = Buttons[i];

                if (Actor.Priorities.ContainsKey(button.PriorityTag))
                {
                    // Example: with three sprites, a button at 2 wraps to 0 in ChangePriority, and
                    // 0 is stored here under its tag.
                    Actor.Priorities[button.PriorityTag] = button.Priority;
                }
                else
                {
                    Actor.Priorities.Add(button.PriorityTag, button.Priority);
                }
            }
        }

        public override void Select()
        {
            // Selection lands on the first priority button instead of the element's own
            // controllable; with no buttons, nothing is selected.
            if (Buttons.Length > 0)
            {
                Buttons[0].Button.ForceSelect();
            }
        }

        public override void Deselect()
        {
            base.Deselect();
        }

        public override void OnAction(string id)
        {
            base.OnAction(id);   
        }
    }
}
