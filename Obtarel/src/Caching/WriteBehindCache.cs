using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Obtarel.Extensions;
using Obtarel.Timers;
using Pfz.Threading;
using Pfz.Collections;
using Obtarel.Buffers;

namespace Obtarel.Caching
{
public class WriteBehindCache<K, V> : IDisposable, IEnumerableStore<K, V>
    where K : IEquatable<K>
    where V : class, IWithId<K>
{
    private readonly IPersister<K, V> _persister;
    private readonly BlockCacheSettings _settings;
    private readonly ThreadSafeDictionary<K, CacheItem> _rCache;
    private readonly ThreadSafeDictionary<K, CacheItem> _wCache;
    private long _timeOfLastFlushReq;
    private readonly Thread _flushThread;
    private volatile bool _forceFlush;
    private volatile bool _closeRequest;
    private volatile bool _disposed;

    private static long NowRaw => TimeProvider.TickCount64;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long ElapsedMs(long now, long then) => now - then;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long ElapsedSec(long now, long then) => (now - then) / 1000;

    public int CurrentRdCacheSize => _rCache.Count;
    public int CurrentWrCacheSize => _wCache.Count;

    private readonly ThreadSafeDictionary<K, KeyLock> _locksByKey = new ThreadSafeDictionary<K, KeyLock>();
    private readonly Obtarel.Timers.Timer _flushTimer = new Obtarel.Timers.Timer("WriteBehindCache.Flush", TimeSpan.FromMinutes(1), ConcurrencyMode.Skip);
    private readonly AutoResetEvent _flushSignal = new AutoResetEvent(false);
    private readonly List<KeyValuePair<long, CacheItem>> _itemsToFlush = new List<KeyValuePair<long, CacheItem>>();
    private readonly List<BorrowedCacheItem<K, V>> _savequeue = new List<BorrowedCacheItem<K, V>>();
    private readonly List<KeyValuePair<long, CacheItem>> _tempItemsList = new List<KeyValuePair<long, CacheItem>>();

    public WriteBehindCache(IPersister<K, V> persister, BlockCacheSettings settings = null)
    {
        _persister = persister;
        _settings = settings ?? new BlockCacheSettings();
        _rCache = new ThreadSafeDictionary<K, CacheItem>(_settings.ReadCacheCapacity);
        _wCache = new ThreadSafeDictionary<K, CacheItem>(_settings.WriteCacheCapacity);
        _timeOfLastFlushReq = NowRaw;
        _flushThread = new Thread(AsyncFlush);
        _flushThread.Priority = ThreadPriority.BelowNormal;
        _flushThread.IsBackground = false;
        _flushThread.Start();
        _flushTimer.Elapsed += (s, e) => FlushIfNeeded();
        _flushTimer.Start();
    }
    
    private class KeyLock
    {
        public long LastTimeUsed { get; set; }
        public KeyLock Touch()
        {
            LastTimeUsed = NowRaw;
            return this;
        }

        public SpinReaderWriterLockSlim GetLock()
        {
            return _lock;
        }

        private readonly SpinReaderWriterLockSlim _lock = new SpinReaderWriterLockSlim();
    }

    private class CacheItem : ICacheItem<K, V>
    {
        private V _value;

        /// <summary>
        /// Number of Ticks where the value was changed lastly
        /// </summary>
        public long LastTimeChanged { get; set; }

        /// <summary>
        /// Number of Ticks where the value was read lastly
        /// </summary>
        public long LastTimeRead { get; set; }

        /// <summary>
        /// Number of Ticks where the value was saved lastly
        /// Used in conjunction withh IsDirty
        /// </summary>
        public long LastTimeSaved { get; set; }

        /// <summary>
        /// if true, needs to be saved
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// The value content
        /// </summary>
        public V Value
        {
            get => _value;
            set
            {
                if (value == null)
                {
                    System.Diagnostics.Debugger.Break();
                }
                _value = value;
            }
        }

        public K Id => _value.Id;

        public CacheItem(V value)
        {
            Value = value;
            IsDirty = true;
            LastTimeRead = LastTimeSaved = LastTimeChanged = NowRaw;
        }

        public CacheItem Invalidate()
        {
            LastTimeChanged = NowRaw;
            IsDirty = true;
            return this;
        }
        public CacheItem Touch()
        {
            LastTimeRead = NowRaw;
            return this;
        }

        public void Flushed()
        {
            IsDirty = false;
            LastTimeSaved = NowRaw;
        }

        public void AtomicReadValue(Action<V> procfn, object parent)
        {
            SpinReaderWriterLockSlim newlock = (parent as WriteBehindCache<K, V>).GetLock(Value.Id);
            try {
                newlock.EnterReadLock();
                procfn(Value);
            } finally {
                newlock.ExitReadLock();
            }
        }
    }

    private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(WriteBehindCache<K, V>));

    private static readonly bool KeyIsComparable = typeof(IComparable<K>).IsAssignableFrom(typeof(K));

    public IEnumerable<V> EnumerateItems()
    {
        return _persister.Enumerate();
    }
    
    public V Get(K key)
    {
        var rwlock = GetLock(key);
        rwlock.EnterReadLock();
        CacheItem citem;
        try
        {
            if (_wCache.TryGetValue(key, out citem))
            {
                return citem.Touch().Value;
            }
            if (_rCache.TryGetValue(key, out citem))
            {
                return citem.Touch().Value;
            }
        }
        finally
        {
            rwlock.ExitReadLock();
        }
        bool isLockTaken = false;
        #if DEBUG
        int readCacheSizeBefore = _rCache.Count;
        int writeCacheSizeBefore = _wCache.Count;
        long itemsOnDisk = _persister.GetNumberOfValues();
        #endif
        rwlock.EnterUpgradeableLock();
        try {
            if (_wCache.TryGetValue(key, out citem)) {
                #if DEBUG
                System.Diagnostics.Trace.WriteLine("WRITE DOUBLE CHECK MATTERS!");
                #endif
                return citem.Touch().Value;
            }
            if (_rCache.TryGetValue(key, out citem)) {
                #if DEBUG
                System.Diagnostics.Trace.WriteLine("READ DOUBLE CHECK MATTERS!");
                #endif
                return citem.Touch().Value;
            }

            #if DEBUG
            int readCacheSizeDuring = _rCache.Count;
            int writeCacheSizeDuring = _wCache.Count;
            if (readCacheSizeDuring != readCacheSizeBefore || writeCacheSizeDuring != writeCacheSizeBefore)
                {
                    System.Diagnostics.Trace.WriteLine("Dictionary Cache Sizes changed, from " + readCacheSizeBefore +
                                                       "/" + writeCacheSizeBefore + " to " + readCacheSizeDuring + "/" + writeCacheSizeDuring);
                }
            #endif
            
            var v = _persister.Load(key);
            if (v == null)
            {
                return v;
            }
            citem = new CacheItem(v);
            rwlock.UpgradeToWriteLock(ref isLockTaken);
            _rCache[key] = citem;
        }
        finally
        {
            rwlock.ExitUpgradeableLock(isLockTaken);
        }
        if (_rCache.Count > 2 * _settings.ReadCacheCapacity
            || (_rCache.Count > 1.05 * _settings.ReadCacheCapacity && ElapsedSec(NowRaw, _timeOfLastFlushReq) > 300))
        {
            FlushRequest();
        }
        return citem.Value;
    }

    public void Put(V value)
    {
        bool isLockTaken = false;
        CacheItem citem;
        var key = value.Id;
        var rwlock = GetLock(key);
        #if DEBUG
        int readCacheSizeBefore = _rCache.Count;
        int writeCacheSizeBefore = _wCache.Count;
        long itemsOnDisk = _persister.GetNumberOfValues();
        #endif
        try {
            rwlock.EnterUpgradeableLock();
            if (_wCache.TryGetValue(key, out citem))
            {
                citem.Value = value;
                citem.LastTimeChanged = NowRaw;
                citem.IsDirty = true;
            }
            else if (_rCache.TryGetValue(key, out citem))
            {
                _rCache.Remove(key);
                _wCache[key] = citem;
                citem.Value = value;
                citem.LastTimeChanged = NowRaw;
                citem.IsDirty = true;
            }
            else
            {
                #if DEBUG
                int readCacheSizeDuring = _rCache.Count;
                int writeCacheSizeDuring = _wCache.Count;
                if (readCacheSizeDuring != readCacheSizeBefore || writeCacheSizeDuring != writeCacheSizeBefore)
                {
                    System.Diagnostics.Trace.WriteLine("Dictionary Cache Sizes changed, from " + readCacheSizeBefore +
                                                        "/" + writeCacheSizeBefore + " to " + readCacheSizeDuring + "/" + writeCacheSizeDuring);
                }
                #endif

                _wCache[key] = new CacheItem(value);
            }
        }
        finally
        {
            rwlock.ExitUpgradeableLock(isLockTaken);
        }
        
        FlushIfNeeded();
    }

    private void FlushIfNeeded()
    {
        if (_wCache.Count > 1.5 * _settings.WriteCacheCapacity
            || (_wCache.Count > 0 && ElapsedSec(NowRaw, _timeOfLastFlushReq) > 300))
        {
            FlushRequest();
        }
    }

    public void Put(IEnumerable<V> values)
    {
        Parallel.ForEach(values, value =>
        {
            bool isLockTaken = false;
            CacheItem citem;
            var key = value.Id;
            var rwlock = GetLock(key);
            try
            {
                rwlock.EnterUpgradeableLock();
                if (_wCache.TryGetValue(key, out citem))
                {
                    citem.Value = value;
                    citem.LastTimeChanged = NowRaw;
                    citem.IsDirty = true;
                    return;
                }

                if (_rCache.TryGetValue(key, out citem))
                {
                    _rCache.Remove(key);
                    _wCache[key] = citem;
                    citem.Value = value;
                    citem.LastTimeChanged = NowRaw;
                    citem.IsDirty = true;
                    return;
                }

                _wCache[key] = new CacheItem(value);
            }
            finally
            {
                rwlock.ExitUpgradeableLock(isLockTaken);
            }
        });
        FlushIfNeeded();
    }

    public void Update(K key, Func<V, V> updatefn)
    {
        bool isLockTaken = false;
        var rwlock = GetLock(key);
        try {
            rwlock.EnterUpgradeableLock();
            if (_wCache.TryGetValue(key, out var citem))
            {
                rwlock.UpgradeToWriteLock(ref isLockTaken);
                citem.Value = updatefn(citem.Value);
                citem.Invalidate();
            }
            else if (_rCache.TryGetValue(key, out citem))
            {
                rwlock.UpgradeToWriteLock(ref isLockTaken);
                citem.Value = updatefn(citem.Value);
                citem.Invalidate();
                _rCache.Remove(key);
                _wCache[key] = citem;
            }
            else
            {
                var value = _persister.Load(key);
                rwlock.UpgradeToWriteLock(ref isLockTaken);
                value = updatefn(value);
                _wCache[key] = new CacheItem(value);
            }
        }
        finally
        {
            rwlock.ExitUpgradeableLock(isLockTaken);
        }
        FlushIfNeeded();
    }

    public void FlushRequest(bool forceFlush = false)
    {
        if (forceFlush)
        {
            _forceFlush = true;
        }
        _timeOfLastFlushReq = NowRaw;
        _flushSignal.Set();
    }

    private void AsyncFlush()
    {
        bool shouldFoce, shouldClose;
        do
        {
            if (!_closeRequest)
            {
                _flushSignal.WaitOne();
            }
            var chrono = System.Diagnostics.Stopwatch.StartNew();
            {
                shouldFoce = _forceFlush;
                shouldClose = _closeRequest;
                _itemsToFlush.Clear();
                
                foreach (var citem in _wCache.Values)
                {
                    var now = NowRaw;
                    if (citem.IsDirty)
                    {
                        if (shouldClose | shouldFoce
                            || ElapsedSec(now, citem.LastTimeSaved) >= _settings.MaxSecondsBetweenFlushes
                            || (ElapsedSec(now, citem.LastTimeSaved) >= _settings.SecondsBetweenFlushes
                                && ElapsedSec(now, citem.LastTimeChanged) >= _settings.SecondsToWaitAfterLastWriteBeforeFlushing))
                        {
                            _itemsToFlush.Add(new KeyValuePair<long, CacheItem>(citem.LastTimeSaved, citem));
                            citem.Flushed();
                        }
                    }
                }
                if (shouldFoce)
                {
                    _forceFlush = false;
                }
                
                if (_settings.MaxNumberOfBlocksToFlushInOneTransaction < _itemsToFlush.Count)
                {
                    _itemsToFlush.Sort((a, b) => a.Key < b.Key ? 1 : (a.Key > b.Key ? -1 : 0));
                }

                foreach (var chunk in _itemsToFlush.Partition(_settings.MaxNumberOfBlocksToFlushInOneTransaction))
                {
                    _savequeue.Clear();
                    foreach (var item in chunk)
                    {
                        _savequeue.Add(new BorrowedCacheItem<K, V>(this, item.Value));
                    }

                    {
                        if (KeyIsComparable)
                        {
                            _savequeue.Sort(item => item.Id);
                        }
                        if (_savequeue.Count > 0)
                        {
                            try
                            {
                                _persister.Save(_savequeue);
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Save failed during flush, items kept dirty", ex);
                                foreach (var item in chunk)
                                {
                                    item.Value.IsDirty = true;
                                }
                            }
                        }
                    }
                    if (_wCache.Count > _settings.WriteCacheCapacity)
                    {
                        _tempItemsList.Clear();
                        foreach (var citem in _wCache.Values)
                        {
                            if (!citem.IsDirty)
                            {
                                _tempItemsList.Add(new KeyValuePair<long, CacheItem>(citem.LastTimeRead, citem));
                            }
                        }
                        _tempItemsList.Sort((a, b) => a.Key < b.Key ? -1 : (a.Key > b.Key ? 1 : 0));
                        if (_tempItemsList.Count > _settings.WriteCacheCapacity)
                        {
                            var quantityToRemove = _tempItemsList.Count - (_settings.WriteCacheCapacity * 9 / 10);
                            Log.Debug($"Moving {quantityToRemove} from W to R");
                            for (int idx = 0; idx < quantityToRemove; idx++)
                            {
                                var citem = _tempItemsList[idx].Value;
                                var rwlock = GetLock(citem.Value.Id);
                                rwlock.EnterUpgradeableLock();
                                if (citem.LastTimeRead == _tempItemsList[idx].Key && !citem.IsDirty)
                                {
                                    _wCache.Remove(citem.Value.Id);
                                    _rCache[citem.Value.Id] = citem;
                                }
                                rwlock.ExitUpgradeableLock(false);
                            }
                        }
                    }
                    _tempItemsList.Clear();
                    if (_rCache.Count > _settings.ReadCacheCapacity)
                    {
                        foreach (var citem in _rCache.Values)
                        {
                            _tempItemsList.Add(new KeyValuePair<long, CacheItem>(citem.LastTimeRead, citem));
                        }
                        _tempItemsList.Sort((a, b) => a.Key < b.Key ? -1 : (a.Key > b.Key ? 1 : 0));
                        if (_tempItemsList.Count > _settings.ReadCacheCapacity)
                        {
                            var quantityToRemove = _tempItemsList.Count - (_settings.ReadCacheCapacity * 9 / 10);
                            Log.Debug($"Removing {quantityToRemove} from R");
                            for (int idx = 0; idx < quantityToRemove; idx++)
                            {
                                var citem = _tempItemsList[idx].Value;
                                K key = citem.Value.Id;
                                var rwlock = GetLock(key);
                                rwlock.EnterUpgradeableLock();
                                if (citem.LastTimeRead == _tempItemsList[idx].Key)
                                {
                                    _rCache.Remove(key);
                                }
                                RemoveLock(key);
                                rwlock.ExitUpgradeableLock(false);
                            }
                        }
                    }
                    _tempItemsList.Clear();
                }
                
                _itemsToFlush.Clear();
                
                Log.Debug($"RCACHE: {_rCache.Count}, WCACHE: {_wCache.Count}, Locks: {_locksByKey.Count}");
            }
        } while (!shouldClose);
    }

    internal SpinReaderWriterLockSlim GetLock(K key)
    {
        return _locksByKey.GetOrCreateDiscardableValue(key, (K k) => new KeyLock()).Touch().GetLock();
    }

    internal void RemoveLock(K key)
    {
        _locksByKey.Remove(key);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        Log.Debug("DISPOSING");
        _closeRequest = true;
        _flushTimer.Stop();
        _flushTimer.Dispose();
        _flushSignal.Set();
        _flushThread.Join();
        
        _disposed = true;
        _flushSignal.Dispose();
    }
    
}
}
