/*
 * Displays notifications raised through the Generic.Communicate events as pooled UI instances, and
 * defines the data those notifications carry. CommunicatesHolder subscribes in Awake. On each
 * issue it first closes shown instances whose Type is listed in the new param's Hides, then takes
 * a CommunicateInstance from the named pool, parents it and assigns the callback. Each instance
 * adds itself to a static list that ToggleOpenAll walks, and counts down its timer in Update. A
 * click calls the target back and closes the instance; a finish event only closes it. Closing
 * invokes OnRemove and returns the instance to its pool. The file also declares choice and image
 * prompt data types.
 */
using System;
using System.Collections.Generic;
using Base.Events;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Base
{
    public interface ICommunicateCallback
    {
        CallbackParam Param { get; }

        void OnCallback(string marker);
    }

    public interface ICommunicateChoiceCallback
    {
        string Header { get; }

        string Body { get; }

        Sprite Image { get; }

        int Timer { get; }
    }

    /// <summary>What a notification shows and how it behaves; Communicate is also the marker its callback receives.</summary>
    public class CallbackParam
    {
        public enum NotificationFormat
        {
            None,
            Issue
        }

        public enum TimerEndEffect
        {
            DestroyIcon,
            FadingCenterReadable
        }

        /// <summary>
        /// Shown as the instance's text, and passed as the marker when the notification is clicked.
        /// </summary>
        public string Communicate { get; private set; }

        public int Type { get; private set; }

        public Color Color { get; private set; } = Color.white;

        public List<int> Hides { get; private set; } = new List<int>();

        public Sprite Icon { get; private set; }

        public float Timer { get; private set; }

        public bool AutoEnd { get; private set; } = true;

        public NotificationFormat Notification { get; private set; }

        public Action OnRemove { get; private set; }

        public CallbackParam(string communicate, Sprite icon)
        {
            Communicate = communicate;
            Icon = icon;
        }

        public CallbackParam(string communicate, int type, Color color, List<int> hides, Sprite icon, float timer, TimerEndEffect endEffect, bool autoEnd, NotificationFormat format, bool stayOnTop, Action onRemove)
        {
            Communicate = communicate;
            Type = type;
            Color = color;
            // A null hides list becomes an empty list, so OnIssue can call Contains on it without
            // a null check.
            Hides = hides ?? new List<int>();
            Icon = icon;
            Timer = timer;
            AutoEnd = autoEnd;
            Notification = format;
            OnRemove = onRemove;
        }
    }

    /// <summary>One shown notification; clicking it calls back its target with the communicate as marker.</summary>
    public class CommunicateInstance : MonoBehaviour, IAutoPoolable
    {
        /// <summary>
        /// Static registry shared by every holder, filled in Assign, emptied in Close and read by
        /// ToggleOpenAll.
        /// </summary>
        private static readonly List<CommunicateInstance> _all = new List<CommunicateInstance>();

        [SerializeField]
        protected TMP_Text text;

        [SerializeField]
        protected Image icon;

        [SerializeField]
        protected GameObject openRoot;

        private float _timeLeft;

        public PoolableObject Poolable { get; private set; }

        public ICommunicateCallback Target { get; private set; }

        public void AssignPoolable(PoolableObject poolable)
        {
            Poolable = poolable;
        }

        public static void ToggleOpenAll(bool open)
        {
            // Null entries (destroyed objects) are skipped here but not removed from the list.
            foreach (var instance in _all)
            {
                if (instance != null && instance.openRoot != null)
                {
                    instance.openRoot.SetActive(open);
                }
            }
        }

        public virtual void Assign(ICommunicateCallback callbackTarget)
        {
            Target = callbackTarget;
            var param = callbackTarget?.Param;
            if (text != null)
            {
                text.text = param?.Communicate ?? "";
            }
            if (icon != null && param != null)
            {
                icon.sprite = param.Icon;
                icon.color = param.Color;
            }
            // A value of -1 means the instance never closes by itself. For example, AutoEnd true
            // with Timer 3 gives 3 seconds; Timer 0 or AutoEnd false gives -1.
            _timeLeft = param != null && param.AutoEnd && param.Timer > 0 ? param.Timer : -1f;
            // A pooled instance can be assigned again, so this check keeps it from being listed
            // twice.
            if (!_all.Contains(this))
            {
                _all.Add(this);
            }
        }

        public bool Matches(string marker, ICommunicateCallback callback)
        {
            // The callback must be the same reference. A null marker matches every instance of
            // that callback. Otherwise the marker must equal Communicate: for callback C shown
            // with "A" and "B", marker "A" matches only the first.
            return Target == callback && (marker == null || Target?.Param?.Communicate == marker);
        }

        public void OnClick()
        {
            // The marker is read here before Close clears Target.
            Target?.OnCallback(Target.Param?.Communicate);
            Close();
        }

        public virtual void Close()
        {
            // Order matters: OnRemove is read through Target, so it must run before Target is set
            // to null.
            _all.Remove(this);
            Target?.Param?.OnRemove?.Invoke();
            Target = null;
            if (Poolable != null)
            {
                ObjectPool.ReturnToPool(Poolable);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        protected virtual void Update()
        {
            // Only a positive value counts down. It uses unscaled time, so a zero timeScale does
            // not stop it. Once the value reaches zero or below, Close runs once and counting
            // stops.
            if (_timeLeft > 0f)
            {
                _timeLeft -= Time.unscaledDeltaTime;
                if (_timeLeft <= 0f)
                {
                    Close();
                }
            }
        }
    }

    /// <summary>Shows the communicates issued through Events.Generic.Communicate as pooled CommunicateInstances.</summary>
    public class CommunicatesHolder : MonoBehaviour
    {
        [SerializeField]
        protected string communicatePool = "UI_Communicate";

        [SerializeField]
        protected Transform container;

        protected readonly List<CommunicateInstance> instances = new List<CommunicateInstance>();

        protected virtual void Awake()
        {
            Generic.Communicate.OnIssue += OnIssue;
            Generic.Communicate.OnFinish += OnFinish;
        }

        protected virtual void OnDestroy()
        {
            Generic.Communicate.OnIssue -= OnIssue;
            Generic.Communicate.OnFinish -= OnFinish;
        }

        /// <summary>
        /// Ignores callbacks that carry no param; otherwise replaces hidden types and shows the new
        /// notification.
        /// </summary>
        protected virtual void OnIssue(ICommunicateCallback callback)
        {
            if (callback?.Param == null)
            {
                return;
            }
            var hides = callback.Param.Hides;
            // The loop walks backwards so RemoveAt does not skip entries. Instances whose Target
            // was cleared by a click or timer are pruned here.
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                var shown = instances[i];
                if (shown == null || shown.Target == null)
                {
                    instances.RemoveAt(i);
                }
                else if (shown.Target.Param != null && hides.Contains(shown.Target.Param.Type) && shown.Target.Param.Type != 0)
                {
                    shown.Close();
                    instances.RemoveAt(i);
                }
            }
            var poolable = ObjectPool.GetFromPool(communicatePool);
            var instance = poolable != null ? poolable.GetComponent<CommunicateInstance>() : null;
            // If the pool gives nothing or the object lacks the component, the notification is
            // dropped, after the hiding above has already happened.
            if (instance == null)
            {
                return;
            }
            if (container != null)
            {
                // Passing false keeps the prefab's local layout instead of its world position.
                instance.transform.SetParent(container, false);
            }
            instance.Assign(callback);
            instances.Add(instance);
        }

        protected virtual void OnFinish(string marker, ICommunicateCallback callback)
        {
            // Closes every matching instance rather than only the first one found.
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                if (instances[i] != null && instances[i].Matches(marker, callback))
                {
                    instances[i].Close();
                    instances.RemoveAt(i);
                }
            }
        }
    }
}

namespace Base.GenericEvents
{
    public static class ChoicePromptHolder
    {
        public struct CommunicateChoiceInfo
        {
            public string header;

            public string contents;

            public string lockedText;

            public bool isDefault;

            /// <summary>
            /// Every argument is optional, and each text defaults to an empty string.
            /// </summary>
            public CommunicateChoiceInfo(string header = "", string contents = "", string lockedText = "", bool isDefault = false)
            {
                this.header = header;
                this.contents = contents;
                this.lockedText = lockedText;
                this.isDefault = isDefault;
            }
        }
    }

    public static class ImagePromptHolder
    {
        public class ImagePromptData
        {
            public string Header;

            public string Subheader;

            public string Body;

            public Sprite Image;

            public float Lifetime;

            public string VoiceOver;

            public ImagePromptData(string header, string subheader, string body, Sprite image, bool pause = false, bool dontHideHUD = false, float lifetime = 0f, string voiceOver = "")
            {
                Header = header;
                Subheader = subheader;
                Body = body;
                Image = image;
                // Lifetime defaults to 0.
                Lifetime = lifetime;
                VoiceOver = voiceOver;
            }
        }
    }
}

namespace Base
{
    /// <summary>Subtitles shown with a cinematic.</summary>
    public class SubtitlesResource : ScriptableObject
    {
    }
}
