/*
 * Stand-in for the Pfz library (not served): the dictionary interfaces that Obtarel's
 * IThreadSafeDictionary fragments derive from.
 */
using System;

namespace Pfz.Collections
{
  public interface IPfzDictionary
  {
  }

  public interface IPfzDictionary<TKey, TValue> : IPfzDictionary
  {
  }

  /// <summary>
  /// A dictionary held under a lock until it is disposed.
  /// </summary>
  public interface IDisposableDictionary : IDisposable
  {
  }

  public interface IDisposableDictionary<TKey, TValue> : IDisposableDictionary
  {
  }
}
