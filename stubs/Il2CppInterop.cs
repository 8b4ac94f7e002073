// Stand-in for Il2CppInterop: the managed wrapper base with a native pointer, the struct array
// wrapper and delegate conversion, as the mod calls them. No native runtime behind them.
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next;
        public IntPtr Pointer { get; private set; } = NextPointer();
        private static IntPtr NextPointer() => new(Interlocked.Increment(ref _next));

        // A memberwise copy that gets its own pointer, as a new native object would.
        internal Il2CppObjectBase CopyObject()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy.Pointer = NextPointer();
            return copy;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
    {
        private readonly T[] _items;
        public Il2CppStructArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] => _items[i];
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static TDelegate ConvertDelegate<TDelegate>(Delegate @delegate) where TDelegate : Delegate
            => (TDelegate)Delegate.CreateDelegate(typeof(TDelegate), @delegate.Target, @delegate.Method);
    }
}
