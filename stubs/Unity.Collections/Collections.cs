// Stand-in for the Unity.Collections package: NativeArray and the native hash maps as managed containers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    /// <summary>A fixed-length array; here backed by a managed array.</summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] items;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            // Allocator and options are ignored: the managed array always starts zeroed, even with
            // UninitializedMemory, which in Unity leaves the contents unset.
            items = new T[length];
        }

        public int Length => items?.Length ?? 0;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public T[] ToArray() => items == null ? Array.Empty<T>() : (T[])items.Clone();
        public void Dispose() { items = null; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct NativeMultiHashMapIterator<TKey> where TKey : struct, IEquatable<TKey>
    {
        internal TKey key;
        internal int index;
    }

    /// <summary>A key to many values map; here backed by a dictionary of lists.</summary>
    public struct NativeMultiHashMap<TKey, TValue> : IDisposable
        where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        private Dictionary<TKey, List<TValue>> map;

        public NativeMultiHashMap(int capacity, Allocator allocator)
        {
            map = new Dictionary<TKey, List<TValue>>(Math.Max(0, capacity));
        }

        public void Add(TKey key, TValue value)
        {
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<TValue>();
            list.Add(value);
        }

        public bool TryGetFirstValue(TKey key, out TValue item, out NativeMultiHashMapIterator<TKey> it)
        {
            it = new NativeMultiHashMapIterator<TKey> { key = key, index = 0 };
            return TryGetNextValue(out item, ref it);
        }

        public bool TryGetNextValue(out TValue item, ref NativeMultiHashMapIterator<TKey> it)
        {
            if (map != null && map.TryGetValue(it.key, out var list) && it.index < list.Count)
            {
                item = list[it.index++];
                return true;
            }
            item = default;
            return false;
        }

        public void Dispose() { map = null; }
    }
}
