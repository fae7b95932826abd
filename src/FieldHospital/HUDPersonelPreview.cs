/*
 * A character preview panel for a list of actors. AssignActors supplies the list, and
 * AssignCurrentActorID or AssignCurrentActor picks one actor, pushes it into every stat block and
 * rebuilds the trait icons from a pool. Activation then fills the text and face, and the prev/next
 * buttons cycle through the list with wraparound. Hover panels come from a second pool, either one
 * at a time when a trait icon reports a hover, or one per trait into a preview area while the
 * first extra input is held. DisposeTraits returns the pooled icons and tracked hover panels on
 * each actor change and on deactivation.
 */
namespace FieldHospital
{
    using Base;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class HUDPersonelPreview : HUDView, IActorTraitView
    {
        [SerializeField] private string traitPool;
        [SerializeField] private string traitHoverPool;
        [SerializeField] private TMP_Text actorName;
        [SerializeField] private TMP_Text actorJob;
        [SerializeField] private Image actorImage;
        [SerializeField] private TMP_Text actorInfo;
        [SerializeField] private TMP_Text actorBio;
        [SerializeField] private HUDActorStatBlock[] statBlocks;

        [SerializeField] private HorizontalLayoutGroup traitsMain;
        [SerializeField] private Transform[] traitsParents;
        [SerializeField] private Transform traitsPreviewParent;

        /// <summary>
        /// Holds the pooled trait icons for the current actor. PopulateTraits fills it and
        /// DisposeTraits empties it, so the two run as a pair to keep old icons from stacking up.
        /// </summary>
        public List<HUDActorTrait> _traits { get; private set; } = new List<HUDActorTrait>(10);
        public List<HUDActorTraitHover> _traitHovers { get; private set; } = new List<HUDActorTraitHover>(10);
        public HUDActorTraitHover _lastHoveredTrait { get; private set; }

        private ActorHuman actor;
        private bool _actionsToggled;
        private List<ActorHuman> _previewActors;
        private int _previewID;
        protected override System.Action OnPrevButton => CycleActorLeft;
        protected override System.Action OnNextButton => CycleActorRight;

        #region Controls

        /// <summary>
        /// Wraps around at the start of the list. Example: with three actors, stepping left from 0
        /// gives 2.
        /// </summary>
        private void CycleActorLeft()
        {
            _previewID--;
            if (_previewID < 0)
            {
                _previewID = _previewActors.Count - 1;
            }

            AssignCurrentActorID(_previewID);
            FillData();
        }

        private void CycleActorRight()
        {
            _previewID++;
            if(_previewID >= _previewActors.Count)
            {
                _previewID = 0;
            }

            AssignCurrentActorID(_previewID);
            FillData();
        }

        public override void Awake()
        {
            base.Awake();
        }

        #endregion

        #region Initiate

        /// <summary>
        /// FillData reads the current actor, so an actor must have been assigned before activation.
        /// </summary>
        protected override void OnActivate()
        {
            FillData();

            Base.Events.Generic.OnControllerStateChange += OnControllerStateChanged;
        }

        /// <summary>
        /// Returning the pooled objects here means the next actor assignment starts from empty
        /// lists.
        /// </summary>
        protected override void OnDeactivate()
        {
            DisposeTraits();

            Base.Events.Generic.OnControllerStateChange -= OnControllerStateChanged;
        }

        protected override void OnRefresh()
        {

        }

        #endregion

        #region Character info filling

        /// <summary>
        /// Hides the held-input preview area. It then forces an immediate layout rebuild so the
        /// trait rows set up by PopulateTraits are laid out this frame.
        /// </summary>
        private void FillData()
        {
            actorName.text = actor.ToStringShort();
            actorJob.text = GameData.Lang[actor.JobNoTier];
            actorImage.sprite = actor.Face;
            actorInfo.text = actor.AdditionalInfo;
            actorBio.text = actor.Description;

            traitsPreviewParent.gameObject.SetActive(false);

            LayoutRebuilder.ForceRebuildLayoutImmediate(traitsMain.transform as RectTransform);
        }

        #endregion

        #region Traits

        public void AssignActors(List<ActorHuman> actors)
        {
            _previewActors = actors;
        }

        /// <summary>
        /// The index must be within the list given to AssignActors. It is stored so that prev/next
        /// cycling continues from this actor.
        /// </summary>
        public void AssignCurrentActorID(int index)
        {
            _previewID = index; 
            actor = _previewActors[index];
            
            for (int i = 0; i < statBlocks.Length; i++)
            {
                statBlocks[i].AssignActor(actor);
            }

            DisposeTraits();
            PopulateTraits();
        }

        /// <summary>
        /// Does the same as AssignCurrentActorID but leaves _previewID unchanged, so a later cycle
        /// step starts from the old index.
        /// </summary>
        public void AssignCurrentActor(ActorHuman curretActor)
        {
            actor = curretActor;

            for (int i = 0; i < statBlocks.Length; i++)
            {
                statBlocks[i].AssignActor(actor);
            }

            DisposeTraits();
            PopulateTraits();
        }


        public void PopulateTraits()
        {
            if (actor.Traits == null)
            {
                return;
            }

            foreach (ActorTrait trait in actor.Traits)
            {
                PoolableObject poolable = ObjectPool.GetFromPool(traitPool);

                HUDActorTrait hudTrait = poolable.GetComponent<HUDActorTrait>();
                hudTrait.Initialize(trait, this);
                _traits.Add(hudTrait);


                // Icons go three per row. Example: the trait at index 4 goes under traitsParents[4
                // / 3] = traitsParents[1].
                hudTrait.transform.SetParent(traitsParents[actor.Traits.IndexOf(trait) / 3]);
            }

            // Row i is shown only when there are more than 3*i traits. Example: with 4 traits,
            // rows 0 and 1 show and row 2 is hidden.
            for (int i = 0; i < traitsParents.Length; i++)
            {
                traitsParents[i].gameObject.SetActive(actor.Traits.Count > (3 * i));
            }

            // The left and right inset applies only when there are trait icons to show.
            if (actor.Traits.Count == 0)
            {
                traitsMain.padding = new RectOffset(0, 0, 0, 0);
            }
            else
            {
                traitsMain.padding = new RectOffset(64, 16, 0, 0);
            }
        }

        public void OnToggleTraitDetails(HUDActorTrait trait, bool toggle)
        {
            if (toggle)
            {
                // The panel is parented to this view and reset locally. It is then moved to the
                // icon's world position, so it appears over the hovered icon.
                PoolableObject poolable = ObjectPool.GetFromPool(traitHoverPool);
                _lastHoveredTrait = poolable.GetComponent<HUDActorTraitHover>();
                _lastHoveredTrait.AssignTrait(trait.Trait);
                _lastHoveredTrait.transform.SetParent(transform);

                _lastHoveredTrait.transform.LocalReset();
                _lastHoveredTrait.transform.position = trait.transform.position;
            }
            else
            {
                // Unity's object bool check also treats a destroyed panel as absent.
                if (_lastHoveredTrait)
                {
                    _lastHoveredTrait.Dispose();
                    _lastHoveredTrait = null;
                }
            }
        }

        public override bool TryInvokeInput(string type, UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (type == INPT_OtherInput1)
            {
                // Values above 0.9 count as held. Panels are created or disposed only when the
                // held state differs from the preview area's visibility, so repeated callbacks
                // while held add nothing.
                bool toggle = context.ReadValue<float>() > 0.9f;
                if (toggle != traitsPreviewParent.gameObject.activeSelf)
                {
                    if (toggle)
                    {
                        traitsPreviewParent.gameObject.SetActive(true);
                        for (int i = 0; i < _traits.Count; i++)
                        {
                            HUDActorTraitHover hudTrait = ObjectPool.GetFromPool(traitHoverPool).GetComponent<HUDActorTraitHover>();
                            hudTrait.AssignTrait(_traits[i].Trait);
                            hudTrait.transform.SetParent(traitsPreviewParent);
                            _traitHovers.Add(hudTrait);
                        }
                    }
                    else
                    {
                        DisposeHoverTraits();
                    }
                }

                return true;
            }

            // With a gamepad, the action input is consumed here without effect, so the base view
            // never handles it.
            if (PlayerAgentBase.GamepadInUse && type == INPT_Action)
            {
                return true;
            }

            return base.TryInvokeInput(type, context);
        }

        /// <summary>
        /// This also returns the single hover panel. Afterwards the view keeps no reference to any
        /// object from either pool.
        /// </summary>
        public void DisposeTraits()
        {
            for (int i = 0; i < _traits.Count; i++)
            {
                _traits[i].Dispose();
            }

            _traits.Clear();

            DisposeHoverTraits();

            if (_lastHoveredTrait != null)
            {
                _lastHoveredTrait.Dispose();
                _lastHoveredTrait = null;
            }
        }

        private void DisposeHoverTraits()
        {
            for (int i = 0; i < _traitHovers.Count; i++)
            {
                _traitHovers[i].Dispose();
            }

            _traitHovers.Clear();

            traitsPreviewParent.gameObject.SetActive(false);
        }
        #endregion

        private void OnControllerStateChanged()
        {
            _actionsToggled = false;
        }
    }
}
