// Stand-in for Il2CppInterop and Il2CppSystem: the interop wrappers that the game's Il2Cpp types come in.
// Here they wrap plain .NET types: a native pointer is a number given to each object.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long next;
        internal static IntPtr Next() => new(Interlocked.Increment(ref next));
        public IntPtr Pointer { get; internal set; } = Next();
        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] items;
        public Il2CppStructArray(int length) => items = new T[length];
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
    }

    public class Il2CppReferenceArray<T> where T : class
    {
        private readonly T[] items;
        public Il2CppReferenceArray(params T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int i] => items[i];
    }
}

namespace Il2CppSystem
{
    public sealed class Type
    {
        public System.Type SystemType { get; }
        public Type(System.Type type) => SystemType = type;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
