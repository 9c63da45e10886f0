// Stand-in for Il2CppInterop: the game's IL2CPP arrays become plain managed arrays here.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        internal Il2CppStructArray(T[] items) { Items = items; }

        internal T[] Items { get; }

        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}
