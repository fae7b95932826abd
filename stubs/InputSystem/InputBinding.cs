// Stand-in for UnityEngine.InputSystem (Input System package): bindings (path and groups) and the read-only array the package hands out.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public struct InputBinding : IEquatable<InputBinding>
    {
        [Flags]
        public enum DisplayStringOptions
        {
            DontUseShortDisplayNames = 1,
            DontOmitDevice = 2,
            DontIncludeInteractions = 4,
            IgnoreBindingOverrides = 8
        }

        public string name { get; set; }

        public string path { get; set; }

        public string groups { get; set; }

        public string action { get; set; }

        /// <summary>
        /// Always the plain path here; the package gives the override path instead when one is set.
        /// </summary>
        public string effectivePath => path;

        public static InputBinding MaskByGroup(string group)
        {
            return new InputBinding { groups = group };
        }

        public bool Equals(InputBinding other)
        {
            return name == other.name && effectivePath == other.effectivePath && groups == other.groups && action == other.action;
        }

        public override bool Equals(object obj)
        {
            return obj is InputBinding other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(name, effectivePath, groups, action);
        }

        public static bool operator ==(InputBinding left, InputBinding right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(InputBinding left, InputBinding right)
        {
            return !left.Equals(right);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array)
        {
            _array = array;
        }

        public int Count => _array?.Length ?? 0;

        public TValue this[int index] => _array[index];

        public IEnumerator<TValue> GetEnumerator()
        {
            return ((IEnumerable<TValue>)(_array ?? Array.Empty<TValue>())).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
