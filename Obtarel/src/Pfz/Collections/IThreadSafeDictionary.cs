/*
 * Declares non-generic and generic thread-safe dictionary contracts. Each contract adds a Lock
 * call that returns a disposable dictionary, plus lookups that get or create a value for a key.
 * The generic interface restates these members with typed keys, values and Func arguments, and its
 * Lock hides the object-based one.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace Pfz.Collections
{
    
    public delegate void ForEachDictionaryDelegate<TKey, TValue>(TKey key, TValue value);
    /// <summary>
    /// The parameter names describe the value left unused and the value in use for the key.
    /// </summary>
    public delegate void DiscardUnusedValueDelegate<TKey, TValue>(TKey key, TValue unusedValue, TValue usedValue);
    

    public interface IThreadSafeDictionary
        : IPfzDictionary, IEnumerable
    {
        new IDisposableDictionary Lock();
        object GetOrCreateDiscardableValue(object key);
        object GetOrCreateDiscardableValue(object key, Delegate createValue);
        object GetOrCreateDiscardableValue(object key, Delegate createValue, Delegate discardUnusedValue);

    }
    public interface IThreadSafeDictionary<TKey, TValue>
        : IPfzDictionary<TKey, TValue>, IEnumerable<KeyValuePair<TKey, TValue>>, IThreadSafeDictionary        
    {
        new IDisposableDictionary<TKey,TValue> Lock();
        TValue GetOrCreateDiscardableValue(TKey key);
        TValue GetOrCreateDiscardableValue(TKey key, Func<TKey,TValue> createValue);
        TValue GetOrCreateDiscardableValue(TKey key, Func<TKey,TValue> createValue, DiscardUnusedValueDelegate<TKey, TValue> discardUnusedValue);

    }
}
