/*
 * Pushes every element of a sequence to ItemProduced subscribers, then reports how many were
 * produced through Finished. ProduceNow does this on the calling thread, and ProduceAsync on a new
 * background thread. Stop sets a flag that is checked between items.
 */
using System.Collections.Generic;

namespace Obtarel.Threading
{
    /// <summary>
    /// Converts an enumerable to a producer, making it easier to consume via AsyncConsumer
    /// </summary>
    /// <typeparam name="T">Type of items to enumerate and produce onto the consumer</typeparam>
    public class EnumerableProducer<T>: IProducer<T>, IStoppable
    {
        private volatile bool _stopped;
        private readonly IEnumerable<T> _items;

        /// <summary>
        /// Empty default handlers let both events fire without null checks.
        /// </summary>
        public event System.EventHandler<ProducedItemEventArgs<T>> ItemProduced = delegate { };
        public event System.Action<long> Finished = delegate { };

        /// <summary>
        /// Accumulates across ProduceNow calls and is never reset.
        /// </summary>
        private long _itemsProduced = 0;

        public EnumerableProducer(IEnumerable<T> items)
        {
            _items = items;
        }

        /// <summary>
        /// Produce all elements in this thread in a blocking fashion
        /// </summary>
        public void ProduceNow()
        {
            // If already stopped, no items are produced, but Finished still reports the current
            // count.
            if (!_stopped)
            {
                foreach (T i in _items)
                {
                    ItemProduced(this, new ProducedItemEventArgs<T>(i));
                    _itemsProduced++;

                    // Checked after the item is raised and counted, so an item in flight is always
                    // counted; e.g. Stop during the third handler ends with a count of 3.
                    if (_stopped)
                        break;
                }
            }

            // Raised in every case, including after Stop.
            Finished(_itemsProduced);
        }

        public void ProduceAsync()
        {
            // The thread name includes the item type name so the thread can be told apart.
            var thread = ThreadManager.CreateNew(ProduceNow, "EnumerableProducer<" + typeof(T).Name + ">");
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _stopped = true;
        }
    }
}
