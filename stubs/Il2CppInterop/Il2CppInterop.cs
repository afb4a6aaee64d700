// Stand-in for Il2CppInterop.Runtime (object base, arrays, Il2CppType, raw IL2CPP API, injection) — only what the mod uses.
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next;
        /// <summary>
        /// Unlike Il2CppInterop's native address, each stub object takes the next shared counter
        /// value: unique, but pointing at nothing.
        /// </summary>
        public IntPtr Pointer { get; private set; }
        public Il2CppObjectBase() => NewPointer();
        internal void NewPointer() => Pointer = (IntPtr)Interlocked.Increment(ref _next);
        internal object MemberwiseCloneObject() => MemberwiseClone();
        /// <summary>
        /// Always false here; Il2CppInterop reports true once the native object is collected.
        /// </summary>
        public bool WasCollected => false;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"Cannot cast {GetType().FullName} to {typeof(T).FullName}");
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        internal T[] _a;
        protected Il2CppArrayBase(T[] a) { _a = a ?? Array.Empty<T>(); }
        public int Length => _a.Length;
        public int Count => _a.Length;
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_a).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _a.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?._a;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
        public static Il2CppSystem.Type From(System.Type t) => Il2CppSystem.Type.From(t);
    }

    // Raw IL2CPP memory is not emulated: every call gives zero.
    public static class IL2CPP
    {
        public static int il2cpp_class_value_size(IntPtr klass, ref uint align) => 0;
        public static IntPtr il2cpp_class_get_field_from_name(IntPtr klass, string name) => IntPtr.Zero;
        public static uint il2cpp_field_get_offset(IntPtr field) => 0;
        public static IntPtr il2cpp_object_get_class(IntPtr obj) => IntPtr.Zero;
        public static uint il2cpp_array_length(IntPtr array) => 0;
        public static void il2cpp_gc_wbarrier_set_field(IntPtr obj, IntPtr targetAddress, IntPtr value) { }
    }

    public static class Il2CppClassPointerStore<T>
    {
        /// <summary>
        /// Zero here, whereas Il2CppInterop holds the registered class's native pointer.
        /// </summary>
        public static IntPtr NativeClassPtr = IntPtr.Zero;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<System.Type> _registered = new();
        /// <summary>
        /// Only remembers the type; Il2CppInterop creates a native class for it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => _registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
