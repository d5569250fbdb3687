// Stand-in for Il2CppInterop, which lets a MelonLoader mod reach the game's IL2CPP objects: here the
// objects are plain .NET objects, so a type is a System.Type and a cast is a plain cast.
namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static System.Type Of<T>() { return typeof(T); }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items) { _items = items; }

        public int Count => _items.Length;

        /// <summary>
        /// Read-only here; Il2CppInterop's indexer can also set an element.
        /// </summary>
        public T this[int index] => _items[index];
    }
}
