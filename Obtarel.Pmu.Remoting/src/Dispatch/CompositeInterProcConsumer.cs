/*
 * Routes each inter-process message to the consumers registered for that message's exact runtime
 * type. Registration wraps a typed consumer so it can sit in a per-type list of untyped consumers.
 * After Stop, incoming items are silently dropped.
 */
using System;
using System.Collections.Generic;
using Obtarel.Threading;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Remoting.Dispatch
{
    public class CompositeInterProcConsumer : IConsumer<IInterProcMessage>, IQueueConsumer<IInterProcMessage>, IConsumer<IList<IInterProcMessage>>
    {
        /// <summary>
        /// Casts each item back to T before forwarding. The cast holds because only items whose
        /// runtime type equals typeof(T) reach this list. Stop does nothing, so the inner consumer
        /// is never stopped from here.
        /// </summary>
        private class ConsumerWrapper<T> : IConsumer<IInterProcMessage> where T : IInterProcMessage
        {
            private readonly IConsumer<T> _impl;
            
            public ConsumerWrapper(IConsumer<T> impl)
            {
                _impl = impl;
            }

            public void ConsumeItem(IInterProcMessage item)
            {
                _impl.ConsumeItem((T)item);
            }

            public void Stop()
            {
            }
        }

        private readonly Dictionary<Type, List<IConsumer<IInterProcMessage>>> _consumers = new Dictionary<Type, List<IConsumer<IInterProcMessage>>>();

        public void AddConsumer<T>(IConsumer<T> consumer) where T : IInterProcMessage
        {
            this.GetConsumersByType(typeof(T)).Add(new ConsumerWrapper<T>(consumer));
        }

        private List<IConsumer<IInterProcMessage>> GetConsumersByType(Type type)
        {
            // An unseen type gets a new empty list, so lookups during dispatch also add dictionary
            // entries.
            return _consumers.GetOrCreate(type, () => new List<IConsumer<IInterProcMessage>>());
        }

        /// <summary>
        /// The field is volatile so that a Stop call on another thread is seen by ConsumeItem.
        /// </summary>
        private volatile bool _ending = false;

        public void ConsumeItem(IInterProcMessage item)
        {
            if (_ending) return;

            // Matching uses GetType, not assignability, so a consumer registered for a base type
            // or interface receives nothing for derived message types.
            Type msgtype = item.GetType();

            foreach (var consumer in this.GetConsumersByType(msgtype))
            {
                consumer.ConsumeItem(item);
            }
        }

        public void ConsumeItem(IList<IInterProcMessage> items)
        {
            foreach (IInterProcMessage item in items)
            {
                this.ConsumeItem(item);
            }
        }

        public void Stop()
        {
            _ending = true;
        }
    }
}
