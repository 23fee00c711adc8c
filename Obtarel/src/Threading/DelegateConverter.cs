/*
 * Turns functions into converters. DelegateConverter applies its function to each consumed item on
 * the calling thread and raises ItemProduced with the result. ChainedDelegateConverter forwards
 * input to a parent converter and applies its own function to every item the parent produces, so
 * converters can be stacked. The static Create overloads build either kind.
 */
using System;


namespace Obtarel.Threading
{
    public class DelegateConverter<Tfrom, Tto>: IConverter<Tfrom, Tto>, IConsumer<Tfrom>, IStoppable, IProducer<Tto>
    {
        private readonly Func<Tfrom, Tto> _processFn;

        public DelegateConverter(Func<Tfrom, Tto> procFn)
        {
            _processFn = procFn;
        }

        public event EventHandler<ProducedItemEventArgs<Tto>> ItemProduced;

        public void ConsumeItem(Tfrom item)
        {
            var unprocessed = _processFn(item);
            // With no subscribers the converted value is discarded.
            ItemProduced?.Invoke(this, new ProducedItemEventArgs<Tto>(unprocessed));
        }

        /// <summary>
        /// Holds nothing to release, so Stop does nothing.
        /// </summary>
        public void Stop()
        {

        }

    }

    public class ChainedDelegateConverter<Tfrom, Tmid, Tto>: IConverter<Tfrom, Tto>, IConsumer<Tfrom>, IStoppable, IProducer<Tto>
    {
        private readonly IConverter<Tfrom, Tmid> _parent;
        private readonly Func<Tmid, Tto> _processFn;
        private readonly bool _stopParentWhenStopping;

        public ChainedDelegateConverter(IConverter<Tfrom, Tmid> parent, Func<Tmid, Tto> procFn, bool stopParentWhenStopping)
        {
            _parent = parent;
            _processFn = procFn;
            _stopParentWhenStopping = stopParentWhenStopping;
            // Subscribes in the constructor, so parent output flows through this converter from
            // the start until Stop.
            Attach();
        }

        private void Attach()
        {
            _parent.ItemProduced += Parent_ItemProduced;
        }

        private void Detach()
        {
            _parent.ItemProduced -= Parent_ItemProduced;
        }

        public void ConsumeItem(Tfrom item)
        {
            // Input is not transformed here; only what the parent produces passes through
            // _processFn.
            _parent.ConsumeItem(item);
        }

        private void Parent_ItemProduced(object sender, ProducedItemEventArgs<Tmid> e)
        {
            // E.g. a parent parsing strings to ints and a function doubling them: consuming "4"
            // makes the parent produce 4, and this converter raises 8.
            var unprocessed = _processFn.Invoke(e.Item);
            ItemProduced?.Invoke(this, new ProducedItemEventArgs<Tto>(unprocessed));
        }

        public event EventHandler<ProducedItemEventArgs<Tto>> ItemProduced;

        public void Stop()
        {
            // Unsubscribes first, then optionally stops the parent; pass false when the parent
            // should keep running.
            Detach();
            if (_stopParentWhenStopping)
                _parent.Stop();

        }
    }

    /// <summary>
    /// Static class that's easy to use.
    /// </summary>
    public static class DelegateConverter
    {
        public static IConverter<Tfrom, Tto> Create<Tfrom, Tto>(Func<Tfrom, Tto> func)
        {
            return new DelegateConverter<Tfrom, Tto>(func);
        }

        /// <summary>
        /// stopParentWhenStopping defaults to true, so stopping the chain also stops its parent.
        /// </summary>
        public static IConverter<Tfrom, Tto> Create<Tfrom, Tmid, Tto>(IConverter<Tfrom, Tmid> parent, Func<Tmid, Tto> func, bool stopParentWhenStopping = true)
        {
            return new ChainedDelegateConverter<Tfrom, Tmid, Tto>(parent, func, stopParentWhenStopping);
        }
    }
}
