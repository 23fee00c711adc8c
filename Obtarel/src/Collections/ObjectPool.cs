/*
 * Reuses objects to reduce allocations. Allocate hands back a kept object if there is one, or else
 * calls the factory. Free keeps the object only while fewer than the limit are held, and otherwise
 * drops it. ObjectPool stores kept objects in a ConcurrentBag for use across threads, and
 * SingleThreadedObjectPool stores them in a plain Queue. PooledObject wraps one allocation in a
 * disposable struct so that a using block returns it. Its Create factories pair each collection
 * type with the pool's AllocateAndClear and ClearAndFree calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obtarel.Collections
{
    /// <summary>
    /// Because this is a struct, copies share the pooled reference, but Dispose nulls only the copy
    /// it is called on. Exactly one copy should be disposed, or the object is handed back twice.
    /// </summary>
    public struct PooledObject<T> : IDisposable where T : class
    {
        private readonly Action<ObjectPool<T>, T> _releaser;
        private readonly ObjectPool<T> _pool;
        private T _pooledObject;
        
        public PooledObject(ObjectPool<T> pool, Func<ObjectPool<T>, T> allocator, Action<ObjectPool<T>, T> releaser)
        {
            // Assigning a default value to this zeroes every field first, which meets the struct
            // rule that all fields are assigned before the constructor returns.
            this = new PooledObject<T>();
            
            _pool = pool;
            _pooledObject = allocator(pool);
            _releaser = releaser;
        }
    
        public T Object => _pooledObject;

        /// <summary>
        /// A second Dispose on the same instance does nothing, because the reference has already
        /// been cleared.
        /// </summary>
        public void Dispose()
        {
            if (_pooledObject != null) _releaser(_pool, _pooledObject);
            _pooledObject = null;
        }

        /// <summary>
        /// Each Create overload passes the private Allocator and Releaser pair matching its
        /// collection type. The same-named helpers are selected by the pool's type argument.
        /// </summary>
        public static PooledObject<StringBuilder> Create(ObjectPool<StringBuilder> pool) =>
            new PooledObject<StringBuilder>(pool, Allocator, Releaser);

        public static PooledObject<Stack<TItem>> Create<TItem>(ObjectPool<Stack<TItem>> pool) =>
            new PooledObject<Stack<TItem>>(pool, Allocator, Releaser);

        public static PooledObject<Queue<TItem>> Create<TItem>(ObjectPool<Queue<TItem>> pool) =>
            new PooledObject<Queue<TItem>>(pool, Allocator<TItem>, Releaser<TItem>);

        public static PooledObject<HashSet<TItem>> Create<TItem>(ObjectPool<HashSet<TItem>> pool) =>
            new PooledObject<HashSet<TItem>>(pool, Allocator<TItem>, Releaser<TItem>);

        public static PooledObject<List<TItem>> Create<TItem>(ObjectPool<List<TItem>> pool) => 
            new PooledObject<List<TItem>>(pool, Allocator, Releaser);


        private static StringBuilder Allocator(ObjectPool<StringBuilder> pool) => pool.AllocateAndClear();
        private static void Releaser(ObjectPool<StringBuilder> pool, StringBuilder sb) => pool.ClearAndFree(sb);
        private static Stack<TItem> Allocator<TItem>(ObjectPool<Stack<TItem>> pool) => pool.AllocateAndClear();
        private static void Releaser<TItem>(ObjectPool<Stack<TItem>> pool, Stack<TItem> obj) => pool.ClearAndFree(obj);
        private static Queue<TItem> Allocator<TItem>(ObjectPool<Queue<TItem>> pool) => pool.AllocateAndClear();
        private static void Releaser<TItem>(ObjectPool<Queue<TItem>> pool, Queue<TItem> obj) => pool.ClearAndFree(obj);
        private static HashSet<TItem> Allocator<TItem>(ObjectPool<HashSet<TItem>> pool) => pool.AllocateAndClear();
        private static void Releaser<TItem>(ObjectPool<HashSet<TItem>> pool, HashSet<TItem> obj) => pool.ClearAndFree(obj);
        private static List<TItem> Allocator<TItem>(ObjectPool<List<TItem>> pool) => pool.AllocateAndClear();
        private static void Releaser<TItem>(ObjectPool<List<TItem>> pool, List<TItem> obj) => pool.ClearAndFree(obj);
    }

    public sealed class ObjectPool<T> where T : class 
    {
        private readonly ConcurrentBag<T> _objects;
        private readonly Func<T> _objectGenerator;
        /// <summary>
        /// This caps how many idle objects are held. The single-argument constructor sets it to
        /// twice the processor count.
        /// </summary>
        private readonly int _itemsToKeep;

        public ObjectPool(Func<T> factory) : this(factory, Environment.ProcessorCount * 2)
        {
        }

        public ObjectPool(Func<T> factory, int itemsToKeep)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            _objects = new ConcurrentBag<T>();
            _objectGenerator = factory;
            _itemsToKeep = itemsToKeep;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T Allocate()
        {
            // TryTake returns whichever kept item the bag gives back, with no order guaranteed.
            // The factory runs only when the bag is empty.
            if (_objects.TryTake(out var item))
                return item;
            else 
                return _objectGenerator();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Free(T item)
        {
            // The count check and the Add are separate steps, so concurrent Free calls can leave
            // slightly more than _itemsToKeep items. Items beyond the limit are simply not kept.
            if (_objects.Count < _itemsToKeep) _objects.Add(item);
        }        
    }
    
    /// <summary>
    /// Keeps the same Allocate and Free contract without synchronization, so each instance must
    /// stay on one thread. Kept objects are reused first in, first out.
    /// </summary>
    public sealed class SingleThreadedObjectPool<T> where T : class 
    {
        private readonly Queue<T> _objects;
        private readonly Func<T> _objectGenerator;
        private readonly int _itemsToKeep;

        public SingleThreadedObjectPool(Func<T> factory) : this(factory, Environment.ProcessorCount * 2)
        {
        }

        public SingleThreadedObjectPool(Func<T> factory, int itemsToKeep)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            _objects = new Queue<T>();
            _objectGenerator = factory;
            _itemsToKeep = itemsToKeep;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T Allocate()
        {
            if (_objects.Count > 0)
                return _objects.Dequeue();
            else
                return _objectGenerator();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Free(T item)
        {
            if (_objects.Count < _itemsToKeep) _objects.Enqueue(item);
        }        
    }
}
