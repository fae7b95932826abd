using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDPanelElementActor : HUDPanelElement
    {
        [SerializeField] private Image elementImage;
        [SerializeField] private Image portrait;
        [SerializeField] private TMP_Text actorName;
        [SerializeField] private Outline outline;

        #region Components
        /// <summary>The actor attached to this element</summary>
        public Actor Actor { get; private set; }

        /// <summary>Shortcut for human cast</summary>
        public ActorHuman Human => Actor as ActorHuman;
        #endregion

        // == PRIVATE VARIABLE(S) == 
        /// <summary>How is this outlined during downlight?</summary>
        private Vector2 _downlight;
        
        /// <summary>How is this outlined during highlight</summary>
        private Vector2 _highlight;

        // == INIT ==
        public override void Initialize(HUDPanelView parentView)
        {
            base.Initialize(parentView);
            
            // Outline defaults
            _downlight = new Vector2(0.0f, 0.0f);
            // When highlighted, the outline is offset 2 units on each axis. The downlight removes
            // it entirely.
            _highlight = new Vector2(2.0f, 2.0f);
        }

        // == GETTER(S) AND SETTER(S)
        /// <summary>Assign an actor to this element</summary>
        public void AssignActor(Actor actor)
        {
            Actor = actor;

            // Only humans set the portrait. Other actors leave the portrait sprite as it was.
            if (actor as ActorHuman)
            {
                portrait.sprite = (actor as ActorHuman).Face;
            }

            // Shows the GameObject name of the actor.
            actorName.SetText(actor.name);

            OnActorAssigned();
        }

        /// <summary>This element was assigned an actor</summary>
        protected virtual void OnActorAssigned()
        {
            // Found through Poolable, so AssignPoolable must have run before an actor is assigned.
            Button button = Poolable.GetComponent<Button>();
            
            // IF button exists
            if (button)
            {
                // Make it interactable
                button.interactable = true;
            }

            // Toggle off highlight
            ToggleHighlight(false);
        }
        #region Call(s)
        // == CALL(S) ==
        public virtual void OnClick()
        {
            // Only a HUDPersonelListSubView reacts. In other views the click does nothing.
            HUDPersonelListSubView subView = parentView.ParentView as HUDPersonelListSubView;
            
            // IF this belongs to care menu
            if (subView)
            {
                // Change screen
                subView.OnPersonelClick(this);
            }
        }
        public override void Deselect()
        {
            parentView.ParentView.TryHideHelper(this);
        }
        
        public override void OnAction(string id)
        {
            OnClick();
        }

        public virtual void ToggleHighlight(bool isHighlighted)
        {
            // Without an image, the outline is left unchanged too.
            if (elementImage == null)
            {
                return;
            }

            Color newColor = elementImage.color;
            
            // Alpha becomes 0.9 when highlighted and 0 otherwise. RGB is kept.
            newColor.a = isHighlighted ? .9f : 0.0f;

            if (outline)
            {
                outline.effectDistance = isHighlighted ? _highlight : _downlight;
            }
            
            elementImage.color = newColor;
        }
        #endregion
    }
}
