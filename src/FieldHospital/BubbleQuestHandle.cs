/*
 * Shows a clickable quest bubble above a building, a human or an event position. It grows the
 * bubble in after enable and closes it when clicked or when its lifetime ends. Initialize places
 * it, requests its HUD icon and registers it with BubbleQuestManager, which may set a screen-space
 * stacking offset. Closing goes through the shared OnCloseBubble event, which OnClose filters to
 * its own bubble before unregistering and pooling it.
 */
using UnityEngine;
using Base;

namespace FieldHospital
{
    public class BubbleQuestHandle : MonoBehaviour, ISelectable, IHUDIcon
    {
        /// <summary>
        /// Serves both as the growth rate factor in Update and as the height, in world units, at
        /// which bubbles are placed above their target.
        /// </summary>
        private const float SPAWN_SCALE_SPEED = 10;

        /// <summary>
        /// Seconds of lifetime left; it counts down with scaled time only while durationLife is
        /// set.
        /// </summary>
        public float timer;

        private bool durationLife;
        private bool persistent;
        private object positionObject;
        /// <summary>
        /// Horizontal offset in screen pixels, added after projecting originalPos onto the screen.
        /// </summary>
        private Vector3 offset = Vector3.zero;
        private Base.PoolableObject poolObj;

        private Collider _collider;
        private float iconScaleModifier = 1f;
        private float spawnScaleModifier = 1f;

        private Sprite icon;
        private ActorHuman humanTarget;
        /// <summary>
        /// Set when the human entered an outside slot of a holder, so the matching leave keeps the
        /// bubble where it is.
        /// </summary>
        private bool wasOutside;
        private bool stackMember;

        private Vector3 originalPos;

        public int SelectionPriority => 20;
        public Selection Selection { get; private set; }
        public bool AllowSubselection => false;
        public bool AllowSelectionOverride => true;
        public bool AllowGamepadHover => true;
        public bool OnlyHover => false;
        public Sprite IconSprite { get; private set; } = null;
        public Color IconTint => Color.white;
        public string IconPool => "HUD_IconBubbleQuest";
        public Transform IconPosition => transform;
        public float IconScale => iconScaleModifier * spawnScaleModifier;
        public Vector3 IconOffset => Vector3.zero;
        public int IconParentId => 0;

        public void OnDehover()
        {
            iconScaleModifier = 1;
        }

        public void OnDeselect()
        {
        }

        public void OnHover()
        {
            iconScaleModifier = 1.2f;
        }

        /// <summary>
        /// The click event is raised before the close so listeners get the bubble before OnClose
        /// returns it to the pool. Persistent bubbles stay open after a click.
        /// </summary>
        public void OnSelect()
        {
            Events.Gameplay.Bubble.OnClickBubble.Invoke(this);
            if (!this.persistent)
            {
                Events.Gameplay.Bubble.OnCloseBubble.Invoke(this);
            }          
            (Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Selection.ClearSelection();
            PlayerCursorController.DelaySelection(0.15f);
        }

        /// <summary>
        /// Every enabled bubble receives OnCloseBubble, so each one ignores closes meant for
        /// another. Clearing durationLife first stops Update from raising the close again on the
        /// next frame.
        /// </summary>
        private void OnClose(BubbleQuestHandle bubble)
        {
            if (this != bubble)
            {
                return;
            }
            this.durationLife = false;
            // Clean handler
            if(BubbleQuestManager.Instance.RemoveBubble(this))
            {
                ToggleColliders(true);
            }
            Base.ObjectPool.ReturnToPool(this.poolObj);
        }

        /// <summary>
        /// positionObject must be an ActorBuilding, an ActorHuman or an EventPosition, as any other
        /// type fails the last cast. A human inside a building is swapped for that building, so
        /// their bubbles stack together. A timeToSet of zero or less gives no lifetime.
        /// </summary>
        public void Initialize(Base.PoolableObject poolBubbleObject, float timeToSet, Sprite iconSprite, bool persistentToSet, object positionObject)
        {
            this.positionObject = positionObject;

            if (positionObject is ActorHuman)
            {
                this.humanTarget = (ActorHuman)positionObject;
                transform.SetParent(this.humanTarget.transform);
                transform.LocalReset();
                
                if(humanTarget.ActorContaining != null && humanTarget.ActorContaining is ActorBuilding)
                {
                    // The parameter is replaced as well as the field, so the placement branch and
                    // AddBubble below use the building.
                    positionObject = humanTarget.ActorContaining;
                    this.positionObject = positionObject;
                }

                Events.ActorsHolder.OnEnter += OnActorEnter;
                Events.ActorsHolder.OnLeave += OnActorLeave;
            }

            if (positionObject is ActorBuilding)
            {
                transform.position = ((ActorBuilding)positionObject).transform.position + Vector3.up * SPAWN_SCALE_SPEED;
            }
            else if(positionObject is ActorHuman)
            {
                transform.position = transform.position + Vector3.up * SPAWN_SCALE_SPEED;
            }
            else
            {
                EventPosition pos = (EventPosition)positionObject;
                transform.position = pos.transform.position + Vector3.up * SPAWN_SCALE_SPEED;
            }

            this.originalPos = transform.position;
            this.persistent = persistentToSet;
            this.poolObj = poolBubbleObject;
            this.IconSprite = iconSprite;

            if (timeToSet > 0)
            {
                this.timer = timeToSet;
                this.durationLife = true;
            }
            else
            {
                this.timer = 0;
                this.durationLife = false;
            }

            Events.UI.Icons.OnRequest.Invoke(this);

            if(!Base.GameSave.LoadPending)
                SceneAudioManager.Play2DSound("UI_BubbleQuestSpawn");
            BubbleQuestManager.Instance.AddBubble(positionObject, this);
        }

        public void SetStackMemberValue(float offset, bool haveAStack = true)
        {
            this.stackMember = haveAStack;
            this.offset = Vector3.right * offset;
        }

        private void ToggleColliders(bool state)
        {
            if (!(this.positionObject is ActorBuilding))
            {
                return;
            }
            
            ((ActorBuilding)this.positionObject).ToggleCollider(state);            
        }

        public Camera GetCamera()
        {
            Camera cam = Melravex.Vegetation.VegetationSystem.GetCurrentCamera();
            if (cam == null)
                cam = Camera.main;
            return cam;
        }

        private void Awake()
        {
            this.Selection = this.GetComponent<Selection>();
            this._collider = this.GetComponent<Collider>();
        }

        private void OnEnable()
        {
            ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.AddPair(this._collider, this);
            Events.Gameplay.Bubble.OnCloseBubble += this.OnClose;
            // Reset on every enable so a bubble taken again from the pool grows in from 5% size.
            this.spawnScaleModifier = 0.05f;
        }

        private void OnDisable()
        {
            ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>.RemovePair(this._collider);
            Events.UI.Icons.OnDispose.Invoke(this);
            Events.ActorsHolder.OnEnter -= OnActorEnter;
            Events.ActorsHolder.OnLeave -= OnActorLeave;
            Events.Gameplay.Bubble.OnCloseBubble -= this.OnClose;
        }

        private void Update()
        {
            if(!Mathf.Approximately(this.spawnScaleModifier, 1f))
            {
                // The step scales with the current value, so growth starts slowly and speeds up:
                // at 0.05 and 60 fps each frame closes about 0.05 × 10 × 0.0167 ≈ 0.008 of the
                // gap.
                this.spawnScaleModifier = Mathf.Lerp(this.spawnScaleModifier, 1f, this.spawnScaleModifier * SPAWN_SCALE_SPEED * Time.unscaledDeltaTime);
                if (this.spawnScaleModifier > 1f)
                    this.spawnScaleModifier = 1f;
            }

            if(this.durationLife)
            {
                if(this.timer <= 0)
                {
                    if(!this.persistent)
                    {
                        Events.Gameplay.Bubble.OnCloseBubble.Invoke(this);
                    }
                }
                else
                {
                    this.timer -= Time.deltaTime;
                }
            }

            if(this.stackMember)
            {
                // The anchor is projected to screen pixels, shifted right by the stacking offset
                // and projected back, so stacked bubbles keep the same on-screen spacing whatever
                // the camera distance. The bubble then eases toward that point.
                Vector3 targetPos = this.GetCamera().WorldToScreenPoint(originalPos);
                targetPos += offset;
                Vector3 offsetCalc = this.GetCamera().ScreenToWorldPoint(targetPos);
                transform.position = Vector3.Lerp(transform.position, offsetCalc, Time.unscaledDeltaTime * 5);
            }
        }

        public void OnActorEnter(ActorHolder holder, ActorHuman actor)
        {
            if (this.humanTarget == null)
                return;
            if (this.humanTarget != actor)
                return;

            // Entering an outside slot keeps the bubble above the human; any other slot moves it
            // above the holder's actor.
            HolderSlot holderSlot = holder.GetActorsSlot(actor);
            if (holderSlot != null && holderSlot.IsOutside)
            {
                this.wasOutside = true;
                return;
            }

            transform.position = holder.Actor.transform.position + Vector3.up * SPAWN_SCALE_SPEED;
        }

        public void OnActorLeave(ActorHolder holder, ActorHuman actor)
        {
            if(this.humanTarget == null)
                return;
            if (this.humanTarget != actor)
                return;

            // A leave that follows an outside entry needs no move, since the bubble never left the
            // human.
            if(this.wasOutside)
            {
                this.wasOutside = false;
                return;
            }

            transform.position = humanTarget.transform.position + Vector3.up * SPAWN_SCALE_SPEED;
        }
    }
}
