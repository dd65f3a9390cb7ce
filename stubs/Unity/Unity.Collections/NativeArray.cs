// Stands in for the Unity engine: native arrays, here backed by a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] _items;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            _items = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator) { _items = (T[])array.Clone(); }

        public int Length => _items?.Length ?? 0;
        public bool IsCreated => _items != null;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public T[] ToArray() => (T[])(_items ?? Array.Empty<T>()).Clone();
        public void CopyFrom(T[] array) => Array.Copy(array, _items, _items.Length);
        public void CopyTo(T[] array) => Array.Copy(_items, array, _items.Length);
        public void Dispose() => _items = null;

        internal T[] Items => _items ?? Array.Empty<T>();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
