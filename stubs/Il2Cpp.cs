// Stand-in for Il2CppInterop and Il2CppSystem: the base of every IL2CPP object (a native pointer,
// WasCollected, TryCast), the type handle that FindObjectsOfType takes, and the array and
// collection types the game's fields and Unity's searches hand back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer;

        public IntPtr Pointer { get; }

        /// <summary>True once the native object is gone (here: destroyed by Object.Destroy).</summary>
        public bool WasCollected { get; internal set; }

        protected Il2CppObjectBase() : this(IntPtr.Zero) { }

        /// <summary>A zero pointer, as injected types get before they are created, takes a fresh one.</summary>
        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Increment(ref _lastPointer) * 16);
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(IEnumerable<T> items) => _items = items.ToArray();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(IEnumerable<T> items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public class Type : Object
    {
        internal readonly System.Type Managed;

        internal Type(System.Type managed) => Managed = managed;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}
