// Stand-in for Il2CppInterop, the bridge between .NET plug-ins and the game's IL2CPP runtime, and for
// the IL2CPP copies of the base library (Il2CppSystem), with only what src/ and the other stand-ins
// call. Arrays are real unmanaged memory laid out as IL2CPP lays them out.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next;

        public Il2CppObjectBase() : this(NewPointer()) { }

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        /// <summary>The object in the IL2CPP heap; here only its identity.</summary>
        public IntPtr Pointer { get; }

        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _next, 16));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>A .NET class must be registered before the game can create it as a component.</summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static bool IsTypeRegisteredInIl2Cpp<T>() => IsRegistered(typeof(T));

        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));

        internal static bool IsRegistered(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        /// <summary>Object header, bounds and length: four words before the first element.</summary>
        internal static readonly int Header = 4 * IntPtr.Size;

        /// <summary>
        /// The first word is the array's class in the game; here it holds the element size, which is
        /// what the runtime reads from that class.
        /// </summary>
        internal static unsafe IntPtr NewArray(int elementSize, int length)
        {
            IntPtr array = (IntPtr)NativeMemory.AllocZeroed((nuint)(Header + elementSize * length));
            Marshal.WriteIntPtr(array, 0, elementSize);
            Marshal.WriteIntPtr(array, Header - IntPtr.Size, length);
            return array;
        }

        internal static int Length(IntPtr array) => (int)Marshal.ReadIntPtr(array, Header - IntPtr.Size);

        public static uint il2cpp_array_get_byte_length(IntPtr array) =>
            (uint)((int)Marshal.ReadIntPtr(array, 0) * Length(array));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase where T : unmanaged
    {
        public unsafe Il2CppArrayBase(int length) : base(IL2CPP.NewArray(sizeof(T), length)) { }

        public int Length => IL2CPP.Length(Pointer);

        public unsafe T this[int index]
        {
            get => *At(index);
            set => *At(index) = value;
        }

        private unsafe T* At(int index)
        {
            if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
            return (T*)(Pointer + IL2CPP.Header) + index;
        }
    }
}

namespace Il2CppSystem
{
    public struct Nullable<T> where T : unmanaged
    {
        public bool hasValue;
        public T value;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}
