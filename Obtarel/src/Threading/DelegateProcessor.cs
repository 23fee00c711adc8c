/*
 * Wraps a same-type function as an IProcessor: each consumed item is transformed on the calling
 * thread and raised through ItemProduced, with no state and nothing to stop; Create infers T.
 */
using System;

namespace Obtarel.Threading
{
    public class DelegateProcessor<T>: IProcessor<T>
    {
        private readonly Func<T, T> _processFn;

        public DelegateProcessor(Func<T, T> processFn)
        {
            _processFn = processFn;
        }

        public event EventHandler<ProducedItemEventArgs<T>> ItemProduced;

        public void ConsumeItem(T item)
        {
            var unprocessed = _processFn(item);
            // With no subscribers the result is dropped.
            ItemProduced?.Invoke(this, new ProducedItemEventArgs<T>(unprocessed));
        }

        public void Stop()
        {

        }

    }

    /// <summary>
    /// Static class that's easy to use.
    /// </summary>
    public static class DelegateProcessor
    {
        public static DelegateProcessor<T> Create<T>(Func<T, T> processFn)
        {
            return new DelegateProcessor<T>(processFn);
        }
    }
}
