using System;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A sequence that calls a final action once its enumeration ends or is disposed, e.g. to
    /// close the session the items were read in. The source is fetched when enumeration starts.
    /// </summary>
    public static class TransactionalEnumerable
    {
        public static IEnumerable<T> Create<T>(Func<IEnumerable<T>> source, Action onFinished) => new TransactionalEnumerable<T>(source, onFinished);
    }

    public class TransactionalEnumerable<T> : IEnumerable<T>
    {
        private readonly Func<IEnumerable<T>> _source;
        private readonly Action _onFinished;

        public TransactionalEnumerable(Func<IEnumerable<T>> source, Action onFinished)
        {
            _source = source;
            _onFinished = onFinished;
        }

        public IEnumerator<T> GetEnumerator()
        {
            try
            {
                foreach (var item in _source())
                    yield return item;
            }
            finally
            {
                _onFinished();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
