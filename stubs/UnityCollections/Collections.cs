// Stand-in for Unity.Collections (Unity Collections package): the game imports these namespaces in two files but uses none of their types, so only the namespaces are given.
namespace Unity.Collections
{
    public enum Allocator
    {
        None,
        Temp,
        TempJob,
        Persistent
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
    }
}
