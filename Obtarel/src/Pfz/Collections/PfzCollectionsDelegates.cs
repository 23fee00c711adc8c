/*
 * Declares a predicate over a key and value pair that returns a bool.
 */
namespace Pfz.Collections
{
    public delegate bool RemoveManyDictionaryDelegate<TKey, TValue>(TKey key, TValue value);
}
