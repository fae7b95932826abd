using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// There's some trickery going on in this class.
/// We are increasing the default capacity of HashSet,
/// through a MethodInfo that's cached ahead of time.
/// </summary>
public static class HashSetExtensions
{
    /// <summary>
    /// Calls the internal void Initialize(int capacity) method in the HashSet class
    /// </summary>
    public static void SetCapacity<T>(this HashSet<T> hs, int capacity)
    {
        HashSetDelegateHolder<T>.InitializeMethod.Invoke(hs, new object[] {capacity});
    }

    public static HashSet<T> GetHashSet<T>(int capacity)
    {
        var hs = new HashSet<T>();
        hs.SetCapacity(capacity);
        return hs;
    }

    /// <summary>
    /// One nested class per T, so the reflection lookup runs once per element type and is reused
    /// after that.
    /// </summary>
    private static class HashSetDelegateHolder<T>
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// GetMethod returns null if HashSet&lt;T&gt; has no non-public instance method of this
        /// name, and then Invoke throws on every call.
        /// </summary>
        public static MethodInfo InitializeMethod { get; } = typeof (HashSet<T>).GetMethod("Initialize", Flags);
    }
}
