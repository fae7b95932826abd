/*
 * Keeps one pooled HUD icon per icon owner, plus pooled connection lines and circles that link
 * icons. Each icon goes under one of two parent sets, a standard one and one used while the camera
 * is in a custom state. Actor owner, job, detection, visual state, death, dispose and holder
 * events rebuild or drop an actor's icon through ShouldAddHandle, while the UI icon events add,
 * remove and refresh any owner. A camera state change cross-fades the two sets' canvas groups in
 * LateUpdate, cinematics hide both sets, and the canvas scale factor is published statically.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using System.Collections.Generic;

namespace FieldHospital
{
    public class HUDIcons : MonoSingleton<HUDIcons>
    {
        /// <summary>
        /// Pool name AddConnection uses when the caller passes none.
        /// </summary>
        [SerializeField] private string connectionsPool;

        [SerializeField] private IconsParentHolder standardParent;
        public IconsParentHolder customCameraStateParent;

        private List<HUDIconInstance> handles;
        private List<HUDIconConnection> connections;
        private List<HUDIconCircle> circles;

        private string circlesPool = "HUD_IconCircle";


        [System.Serializable]
        public struct IconsHolder
        {
            public Transform field;
            public HUDIconInstance.PriorityType priority;
        }

        [System.Serializable]
        public struct IconsParentHolder
        {
            public Transform connections;
            public Transform iconsParent;

            /// <summary>
            /// AddHandle picks one of these three fields from the pooled icon's Priority; any value
            /// other than high or low goes to normalPriority.
            /// </summary>
            public IconsHolder highPriority;
            public IconsHolder normalPriority;
            public IconsHolder lowPriority;

            public CanvasGroup canvasGroup;
        }

        private struct AlphaSettings
        {
            public float target;
            public float current;

            public bool Dirty => !Mathf.Approximately(target, current);
            /// <summary>
            /// The step is unscaledDeltaTime / blendTime, so a full 0 to 1 fade takes blendTime
            /// seconds of real time even when game time is slowed; with 0.4 at 60 frames per second
            /// that is about 0.042 per frame.
            /// </summary>
            public static void Update(ref AlphaSettings settings, CanvasGroup canvasGroup, float blendTime)
            {
                settings.current = Mathf.MoveTowards(settings.current, settings.target, Time.unscaledDeltaTime / blendTime);
                canvasGroup.alpha = settings.current;
            }
        }

        [SerializeField] private float alphaBlendTime = 0.4f;

        private Canvas _canvas;

        private AlphaSettings _standardAlpha;
        private AlphaSettings _customCameraAlpha;

        /// <summary>
        /// Scale factor of the parent canvas, refreshed in Awake and whenever this rect's
        /// dimensions change.
        /// </summary>
        public static float ScaleFactor { get; private set; }

        public override void Awake()
        {
            base.Awake();

            handles = new List<HUDIconInstance>();
            connections = new List<HUDIconConnection>();
            circles = new List<HUDIconCircle>();

            Events.Actors.States.OnOwnerChange += RemakeActorIcon;
            Events.Actors.States.OnJobChange += RemakeActorIcon;
            Events.Actors.States.OnDeath += OnActorDied;
            Events.Actors.States.OnDetection += RemakeActorIcon;
            Events.Actors.States.OnVisualStateChange += RemakeActorIcon;
            Events.Actors.States.OnDispose += OnActorDispose;

            Events.ActorsHolder.OnEnter += OnActorEnterHolder;
            Events.ActorsHolder.OnLeave += OnActorLeaveHolder;

            Base.Events.Generic.Camera.OnCameraCustomStateChange += OnCameraStateChange;

            Events.UI.Icons.OnRequest += AddHandle;
            Events.UI.Icons.OnDispose += RemoveHandle;
            Events.UI.Icons.OnRefresh += RefreshHandle;

            Base.Events.Generic.Cinematics.OnCinematicStarted += OnCinematicStarted;
            Base.Events.Generic.Cinematics.OnCinematicEnded += OnCinematicEnded;

            // The standard set starts fully visible and the custom camera set fully hidden;
            // matching target and current mean no blending until a camera state change.
            _standardAlpha = new AlphaSettings() { target = 1f, current = 1f };
            _customCameraAlpha = new AlphaSettings() { target = 0f, current = 0f };

            RefreshScaleFactor();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            Events.Actors.States.OnOwnerChange -= RemakeActorIcon;
            Events.Actors.States.OnJobChange -= RemakeActorIcon;
            Events.Actors.States.OnDeath -= OnActorDied;
            Events.Actors.States.OnDetection -= RemakeActorIcon;
            Events.Actors.States.OnVisualStateChange -= RemakeActorIcon;
            Events.Actors.States.OnDispose -= OnActorDispose;
            Events.ActorsHolder.OnEnter -= OnActorEnterHolder;
            Events.ActorsHolder.OnLeave -= OnActorLeaveHolder;
            Base.Events.Generic.Camera.OnCameraCustomStateChange -= OnCameraStateChange;
            Events.UI.Icons.OnRequest -= AddHandle;
            Events.UI.Icons.OnDispose -= RemoveHandle;
            Events.UI.Icons.OnRefresh -= RefreshHandle;
            Base.Events.Generic.Cinematics.OnCinematicStarted -= OnCinematicStarted;
            Base.Events.Generic.Cinematics.OnCinematicEnded -= OnCinematicEnded;

            // Runs backwards because RemoveHandle removes by index, which would shift later
            // entries in a forward loop; each handle's connections and circles are disposed with
            // it.
            for (int i = handles.Count - 1; i >= 0; i--)
            {
                RemoveHandle(i, handles[i]);
            }
        }

        private void OnRectTransformDimensionsChange()
        {
            RefreshScaleFactor();
        }

        private void RefreshScaleFactor()
        {
            if (_canvas == null)
            {
                _canvas = GetComponentInParent<Canvas>();
            }
            ScaleFactor = _canvas.scaleFactor;
        }

        private void LateUpdate()
        {
            // Only a group whose current alpha has not reached its target is written, so idle
            // frames leave both canvas groups untouched.
            if(_standardAlpha.Dirty)
                AlphaSettings.Update(ref _standardAlpha, standardParent.canvasGroup, alphaBlendTime);

            if(_customCameraAlpha.Dirty)
                AlphaSettings.Update(ref _customCameraAlpha, customCameraStateParent.canvasGroup, alphaBlendTime);
        }

        private bool ShouldAddHandle(Actor actor)
        {
            // Actors flagged DontShowIcon or without a sprite get no icon, nor do undetected enemy
            // humans or humans inside a holder whose slot is missing or hides icons; every other
            // actor gets one.
            if (actor.DontShowIcon)
                return false;

            if (actor.IconSprite == null)
                return false;

            if (actor is ActorHuman)
            {
                var human = (ActorHuman)actor;

                if (human.Owner == PlayerID.Enemy && human.IsDetected == false)
                    return false;

                if(human.ActorContaining != null)
                {
                    var slot = human.ActorContaining.Holder.GetActorsSlot(human);
                    if (slot == null || slot.ShowActorIcon == false)
                        return false;
                }
            }

            return true;
        }
        private void OnActorDied(Actor actor, bool dispose)
        {
            // A disposing death drops the icon outright; otherwise it is rebuilt and the filter
            // decides whether it comes back.
            if(dispose)
            {
                RemoveHandle(actor);
                return;
            }

            RemakeActorIcon(actor);
        }
        private void RemakeActorIcon(Actor actor)
        {
            // Removing first lets AddHandle's duplicate check pass, so a new icon is built from
            // the actor's current data; the removal itself only happens for icons with
            // RestrictIcon set.
            RemoveHandle(actor);

            if(ShouldAddHandle(actor))
            {
                AddHandle(actor);
            }
        }
        private void OnActorDispose(Actor actor)
        {
            RemoveHandle(actor);
        }
        private void OnActorEnterHolder(ActorHolder holder, ActorHuman actor)
        {
            // The moving actor's icon is rebuilt because holder slots can hide it, and the
            // holder's own icon is refreshed in place.
            RemakeActorIcon(actor);
            RefreshHandle(holder.Actor);
        }
        private void OnActorLeaveHolder(ActorHolder holder, ActorHuman actor)
        {
            RemakeActorIcon(actor);
            RefreshHandle(holder.Actor);
        }

        private void OnCameraStateChange(string state)
        {
            // A null or empty state means the standard camera. Current is set a hundredth away
            // from target so the pair becomes dirty; at 60 frames per second with a 0.4 blend time
            // the 0.042 step covers that gap, so the switch completes on the next LateUpdate.
            if(string.IsNullOrEmpty(state))
            {
                _standardAlpha.target = 1f;
                _standardAlpha.current = 0.99f;
                _customCameraAlpha.target = 0f;
                _customCameraAlpha.current = 0.01f;
            }
            else
            {
                _standardAlpha.target = 0f;
                _standardAlpha.current = 0.01f;
                _customCameraAlpha.target = 1f;
                _customCameraAlpha.current = 0.99f;
            }
        }

        private void OnCinematicStarted(VideoPlayer player)
        {
            OverrideVisibility(false);
        }

        private void OnCinematicEnded(VideoPlayer player)
        {
            OverrideVisibility(true);
        }

        private void OverrideVisibility(bool visible)
        {
            // Only icon and connection parents are toggled; canvas group alphas and the handle
            // list stay as they are, so icons return unchanged after the cinematic.
            standardParent.iconsParent.gameObject.SetActive(visible);
            customCameraStateParent.iconsParent.gameObject.SetActive(visible);
            standardParent.connections.gameObject.SetActive(visible);
            customCameraStateParent.connections.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Linear search comparing Parent by reference; returns the index and the instance, or -1
        /// and null when the owner has no icon.
        /// </summary>
        private int FindIcon(IHUDIcon parent, out HUDIconInstance icon)
        {
            for (int i = 0; i < handles.Count; i++)
            {
                if (handles[i].Parent == parent)
                {
                    icon = handles[i];
                    return i;
                }
            }
            icon = null;
            return -1;
        }

        public HUDIconInstance FindHandle(IHUDIcon parent)
        {
            if(FindIcon(parent, out HUDIconInstance handle) > -1)
            {
                return handle;
            }
            return null;
        }

        private void AddHandle(IHUDIcon iconObject)
        {
            // At most one icon exists per owner; a repeated request is ignored.
            if (FindHandle(iconObject) != null)
                return;

            PoolableObject _icon = ObjectPool.GetFromPool(iconObject.IconPool);
            // The pooled object's Parent transform is what gets re-parented, while the
            // HUDIconInstance sits in its children.
            HUDIconInstance icon = _icon.GetComponentInChildren<HUDIconInstance>();

            RectTransform iconTransform = _icon.Parent.transform as RectTransform;
            // IconParentId 0 selects the standard set; any other value selects the custom camera
            // set.
            IconsParentHolder parentHolder = iconObject.IconParentId == 0 ? standardParent : customCameraStateParent;

            Transform parent;
            switch(icon.Priority)
            {
                case HUDIconInstance.PriorityType.high: parent = parentHolder.highPriority.field; break;
                case HUDIconInstance.PriorityType.low: parent = parentHolder.lowPriority.field; break;
                default: parent = parentHolder.normalPriority.field; break;
            }

            iconTransform.SetParent(parent);
            iconTransform.LocalReset();

            // The icon is listed before Initialize runs, so FindHandle or AddConnection calls made
            // during initialization can already find it.
            handles.Add(icon);
            icon.Initialize(this, iconObject);
        }

        private void RemoveHandle(IHUDIcon iconObject)
        {
            int index = FindIcon(iconObject, out HUDIconInstance icon);
            // An existing icon whose RestrictIcon is false is kept, so this path removes only
            // icons with RestrictIcon set; OnDestroy bypasses the check by calling the index
            // overload.
            if (icon && icon.RestrictIcon == false)
                return;
            if (index < 0) return;
            RemoveHandle(index, icon);
        }
        private void RemoveHandle(int index, HUDIconInstance icon)
        {

            // Connections and circles that reference the icon are disposed before the icon itself
            // is returned and dropped from the list.
            TryRemoveConnections(icon);
            TryRemoveCircle(icon);
            icon.Dispose();
            handles.RemoveAt(index);
        }

        private void RefreshHandle(IHUDIcon iconObject)
        {
            if (FindIcon(iconObject, out HUDIconInstance icon) < 0) return;
            icon.Refresh();
        }

        public void AddConnection(IHUDIcon source, IHUDIcon target)
        {
            if (FindIcon(source, out HUDIconInstance sourceHandle) > -1)
            {
                AddConnection(sourceHandle, target);
            }
        }
        public void AddConnection(HUDIconInstance sourceIcon, IHUDIcon target, string pool = null)
        {
            // Does nothing unless the target already has an icon; the line goes under the
            // connections transform of the target's set, not the source's.
            if (FindIcon(target, out HUDIconInstance targetHandle) == -1)
                return;

            if (string.IsNullOrEmpty(pool))
                pool = connectionsPool;

            HUDIconConnection newConnection = ObjectPool.GetFromPool(pool).GetComponent<HUDIconConnection>();
            newConnection.transform.SetParent(target.IconParentId == 0 ? standardParent.connections : customCameraStateParent.connections);
            newConnection.Initialize(sourceIcon, targetHandle);

            connections.Add(newConnection);
        }
        public void AddCircle(HUDIconInstance sourceIcon, IHUDIcon target, Transform parent, string pool = null)
        {
            if (FindIcon(target, out HUDIconInstance targetHandle) == -1)
                return;
            // A parent that already has any child gets no new circle, keeping at most one circle
            // per parent transform.
            if (parent.childCount > 0)
                return;
            if (string.IsNullOrEmpty(pool))
                pool = circlesPool;

            HUDIconCircle newCircle = ObjectPool.GetFromPool(pool).GetComponent<HUDIconCircle>();
            newCircle.transform.SetParent(parent);
            newCircle.Initialize(sourceIcon, targetHandle);

            circles.Add(newCircle);
        }
        public void TryRemoveConnections(HUDIconInstance connected)
        {
            for (int i = connections.Count - 1; i >= 0; i--)
            {
                // Matches the icon at either end; the backward loop keeps RemoveAt from skipping
                // entries.
                if (connections[i].Start == connected || connections[i].End == connected)
                {
                    connections[i].Dispose();
                    connections.RemoveAt(i);
                }
            }
        }
        public void TryRemoveCircle(HUDIconInstance connected)
        {
            for (int i = circles.Count - 1; i >= 0; i--)
            {
                // Circles match only on Start, so an icon that is a circle's target does not
                // remove that circle here.
                if (circles[i].Start == connected)
                {
                    circles[i].Dispose();
                    circles.RemoveAt(i);
                }
            }
        }
    }
}
