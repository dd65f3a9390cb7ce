// Stands in for the Unity engine: native arrays, here backed by a managed array.
using System;

namespace Unity.Collections
{
    public enum Allocator { Temp }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] _items;

        public NativeArray(int length, Allocator allocator)
        {
            _items = new T[length];
        }

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Dispose() => _items = null;

        internal T[] Items => _items;
    }
}
