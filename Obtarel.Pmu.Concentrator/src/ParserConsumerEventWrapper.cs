/*
 * Forwards the five parser status events of a replaceable inner notifier through the wrapper's own
 * events. Subscribers attach once to the wrapper and keep receiving events when the inner instance
 * is swapped. Assigning ActualInstance does the swap under a lock: it unhooks the forwarding
 * handlers from the old instance and hooks them to the new one. Each forwarding handler calls the
 * matching protected On method, which raises the wrapper's event. Dispose assigns null, which only
 * unhooks.
 */
using System;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Proxy;

namespace Obtarel.Pmu.Concentrator
{
    public class ParserConsumerEventWrapper : IParserStatusNotifier, IProxy<IParserStatusNotifier>, IDisposable
    {
        /// <summary>
        /// Inner notifier whose events are forwarded; null means nothing is forwarded. It is
        /// written only through ActualInstance under _lock, but the getter reads it without the
        /// lock.
        /// </summary>
        IParserStatusNotifier _impl;
        readonly object _lock = new object();

        protected virtual void OnStopping(IIndexable<byte> buffer)
        {
            // The delegate is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot leave it null. The other On methods use the same
            // pattern.
            var handler = Stopping;
            if (handler != null) handler(buffer);
        }
        public event Action<IIndexable<byte>> Stopping;

        protected virtual void OnFailedParsing(IParserResult result, IIndexable<byte> buffer)
        {
            var handler = FailedParsing;
            if (handler != null) handler(result, buffer);
        }
        public event Action<IParserResult, IIndexable<byte>> FailedParsing;

        protected virtual void OnSingleParserResult(IIndexable<byte> buffer, IParserConsumer parser, IParserResult result)
        {
            var handler = SingleParserResult;
            if (handler != null) handler(buffer, parser, result);
        }
        public event Action<IIndexable<byte>, IParserConsumer, IParserResult> SingleParserResult; 

        protected virtual void OnSuccessfullyParsed(IIndexable<byte> buffer, IParserConsumer parser, IParserResult result)
        {
            var handler = SuccessfullyParsed;
            if (handler != null) handler(buffer, parser, result);
        }

        public event Action<ParsedItem> SuccessfullyConsumed;

        protected virtual void OnSuccessfullyConsumed(ParsedItem item)
        {
            var handler = SuccessfullyConsumed;
            if (handler != null) handler(item);
        }

        public event Action<IIndexable<byte>, IParserConsumer, IParserResult> SuccessfullyParsed;

        public IParserStatusNotifier ActualInstance
        {
            get { return _impl; }
            // Detaching before the assignment matters, or the old instance would keep raising
            // through the wrapper. Assigning the same instance again detaches and then reattaches,
            // so handlers are never subscribed twice. The lock stops two concurrent assignments
            // from leaving handlers attached to an instance that is no longer current.
            set
            {
                lock (_lock)
                {
                    DetachHandlers();
                    _impl = value;
                    AttachHandlers();
                }
            }
        }

        void AttachHandlers()
        {
            // A null inner instance has nothing to hook, which is how assigning null clears the
            // wrapper.
            if (_impl == null)
                return;

            _impl.SuccessfullyParsed += _impl_SuccessfullyParsed;
            _impl.SuccessfullyConsumed += _impl_SuccessfullyConsumed;
            _impl.SingleParserResult += _impl_SingleParserResult;
            _impl.FailedParsing += _impl_FailedParsing;
            _impl.Stopping += _impl_Stopping;
        }

        void DetachHandlers()
        {
            if (_impl == null)
                return;

            _impl.SuccessfullyParsed -= _impl_SuccessfullyParsed;
            _impl.SuccessfullyConsumed -= _impl_SuccessfullyConsumed;
            _impl.SingleParserResult -= _impl_SingleParserResult;
            _impl.FailedParsing -= _impl_FailedParsing;
            _impl.Stopping -= _impl_Stopping;
        }

        void _impl_Stopping(IIndexable<byte> obj)
        {
            OnStopping(obj);
        }

        void _impl_FailedParsing(IParserResult result, IIndexable<byte> obj)
        {
            OnFailedParsing(result, obj);
        }

        void _impl_SingleParserResult(IIndexable<byte> buffer, IParserConsumer parser, IParserResult result)
        {
            OnSingleParserResult(buffer, parser, result);
        }

        void _impl_SuccessfullyParsed(IIndexable<byte> buffer, IParserConsumer parser, IParserResult result)
        {
            OnSuccessfullyParsed(buffer, parser, result);
        }

        void _impl_SuccessfullyConsumed(ParsedItem item)
        {
            OnSuccessfullyConsumed(item);
        }

        public void Dispose()
        {
            ActualInstance = null;
        }
    }
}
