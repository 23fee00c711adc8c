/*
 * Adapts plain delegates to IConsumer and IStoppable. ConsumeItem runs the consume action on the
 * caller's thread, and Stop runs the stop action, which defaults to doing nothing. The static
 * DelegateConsumer class builds instances with T inferred from the delegate.
 */
using System;


namespace Obtarel.Threading
{
    /// <summary>
    /// A DelegateConsumer allows anonymous delegates to be passed to AsyncConsumers. It will only forward the ConsumeProducedItem event, not
    /// the itemproduced event.
    /// 
    /// The opposite can be achieved via a DelegateProducer
    /// </summary>
    /// <typeparam name="T">Tyoe of the consumed items</typeparam>
    public class DelegateConsumer<T>: IConsumer<T>, IStoppable
    {
        private readonly Action<T> _consumeAction;
        private readonly Action _stopAction;

        /// <summary>
        /// Without a stop action, Stop is a no-op.
        /// </summary>
        public DelegateConsumer(Action<T> consumeAction):this(consumeAction, () => { }) { }

        public DelegateConsumer(Action<T> consumeAction, Action stopAction)
        {
            _consumeAction = consumeAction;
            _stopAction = stopAction;
        }

        public void ConsumeItem(T item)
        {
            // Runs synchronously, so exceptions from the action reach the caller.
            _consumeAction(item);
        }

        public void Stop()
        {
            _stopAction();
        }
    }

    /// <summary>
    /// Static class that's easy to use.
    /// </summary>
    public static class DelegateConsumer
    {
        /// <summary>
        /// Lets callers write DelegateConsumer.From(action) without a generic argument.
        /// </summary>
        public static DelegateConsumer<T> From<T>(Action<T> action)
        {
            return new DelegateConsumer<T>(action);
        }

        public static DelegateConsumer<T> From<T>(Action<T> consume, Action stop)
        {
            return new DelegateConsumer<T>(consume, stop);
        }
    }
}
