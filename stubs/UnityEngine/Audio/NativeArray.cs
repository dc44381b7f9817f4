// Stand-in of Unity.Collections.NativeArray: a fixed-length buffer (managed memory here).
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public partial struct NativeArray<T> : IEnumerable<T>, System.IDisposable
    {
        private T[] items;

        /// <summary>
        /// Allocator and options are ignored: memory always starts zeroed, even with
        /// UninitializedMemory.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { items = new T[length]; }

        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() { items = null; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
