/*
 * Two wrappers present another notifying port as an INotifyPort and re-raise its data and closed
 * events with themselves as sender. PortProxy holds a replaceable parent: setting ParentPort
 * subscribes to the new port, then unsubscribes the old one and swaps the field atomically. Every
 * forwarding call reads the field once into a local, so a concurrent swap or close cannot null it
 * mid-call. Option flags let PortProxy suppress Open, Close and the closed event. Once the parent
 * closes, it is dropped and the proxy falls back to no-ops and empty reads. PortSnifferProxy keeps
 * a fixed parent and hands each written and received buffer to callbacks before passing it on.
 */
using System;
using Obtarel;

namespace Obtarel.Connections.Ports
{
    /// <summary>
    /// Provides a proxy for a port (to be used by e.g. <see cref="PortManager"/>), to prevent finalization
    /// of the m_port while it is still used. The finalizer automatically excecutes disposers recursively up the event chain,
    /// thus closing the com port. This continues until GC runs. Using this proxy, we can safely prevent
    /// finalization of the port if we put weak references on the <see cref="PortProxy"/> instances.
    /// </summary>
    public class PortProxy : INotifyPort
    {
        /// <summary>
        /// Once the impl is finalized, all events hooked to _impl will be unhooked by Obtarel.Core.Disposables.AttachableEventDisposable.
        /// We should track events that re hooked to us (by the proxy) so we can expose the events further.
        /// </summary>
        private INotifyPort _impl;

        /// <summary>
        /// Backing field for <see cref="PortType"/>. Once <see cref="_impl"/> is nulled, we use this value to report
        /// port type.
        /// </summary>
        private PortType _portType;

        /// <summary>
        /// Read on every call, so changing the flags takes effect at once for Open, Close, IsOpen
        /// and the closed event.
        /// </summary>
        public ProxyOptions Options { get; set; }

        public INotifyPort ParentPort
        {
            get
            {
                return _impl;
            }
            set
            {
                // Setting the current parent again changes nothing, so it is not subscribed twice.
                if (value == _impl)
                    return;
                // Subscribing first means the proxy is already listening to the new port before
                // the old one is released.
                Attach(value);
                var spin = new System.Threading.SpinWait();
                // Compare-and-swap loop: snapshot _impl, unhook the snapshot, then install value
                // only if _impl still equals the snapshot. If another thread changed it in the
                // meantime, spin and retry with the newer snapshot.
                while (true)
                {
                    // Full fence, so the snapshot below sees the latest write made by another
                    // thread.
                    System.Threading.Thread.MemoryBarrier();
                    INotifyPort originalValue = _impl;
                    if (originalValue == value)
                        break;
                    Detach(originalValue);
                    // Returns the value _impl held just before the call; this equals originalValue
                    // only when the swap actually happened.
                    INotifyPort actualOriginalValue = System.Threading.Interlocked.CompareExchange(ref _impl, value, originalValue);
                    if (originalValue == actualOriginalValue)
                        break;
                    spin.SpinOnce();
                }
            }
        }

        /// <summary>
        /// The flags combine. For example, IgnoreOpenCommand | IgnoreCloseCommand (value 6) turns
        /// Open and Close into no-ops and makes IsOpen report true.
        /// </summary>
        [System.Flags]
        public enum ProxyOptions
        {
            None = 0,
            IgnorePortClosedEvents = 1,
            IgnoreOpenCommand = 2,
            IgnoreCloseCommand = 4,

            // Received and sent data already pass through in order; a proxy that reconnects keeps
            // its listeners when a parent closes.
            RxFifoOutput = None,
            TxFifoInput = None,
            AutomaticReConnect = IgnorePortClosedEvents,
        }

        /// <summary>
        /// A null parent is accepted: Attach skips it, and every forwarding call becomes a no-op or
        /// returns an empty result.
        /// </summary>
        public PortProxy(INotifyPort parentPort, ProxyOptions options = ProxyOptions.None)
        {
            _impl = parentPort;
            Options = options;
            Attach(parentPort);
        }

        private void Attach(INotifyPort port)
        {
            if (port == null)
                return;

            port.NewDataReceived += _impl_NewDataReceived;
            port.PortClosed += _impl_PortClosed;
        }

        private void Detach(INotifyPort port)
        {
            if (port == null)
                return;

            port.NewDataReceived -= _impl_NewDataReceived;
            port.PortClosed -= _impl_PortClosed;
        }

        /// <summary>
        /// The closed event is forwarded unless IgnorePortClosedEvents is set, and the parent is
        /// unhooked either way. The compare-exchange against the sender clears _impl only if it
        /// still holds that sender, so a close from a port the setter already replaced leaves the
        /// newer parent in place.
        /// </summary>
        private void _impl_PortClosed(IPort sender, EventArgs args)
        {
            INotifyPort parentPort = sender as INotifyPort;

            if (parentPort != null)
                Detach(parentPort);

            if (!Options.HasFlag(ProxyOptions.IgnorePortClosedEvents))
                OnPortClosed(args);
            System.Threading.Interlocked.CompareExchange(ref _impl, null, parentPort);
        }

        /// <summary>
        /// Re-raises with the proxy as sender, so listeners see the same sender whichever parent
        /// produced the data.
        /// </summary>
        void _impl_NewDataReceived(object sender, DataEventArgs e)
        {
            NewDataReceived?.Invoke(this, e);
        }

        public event EventHandler<DataEventArgs> NewDataReceived;
        public event PortClosedEventHandler PortClosed;

        /// <summary> Raises the port closed event. </summary>
        public virtual void OnPortClosed(EventArgs e)
        {
            PortClosed?.Invoke(this, e);
        }

        /// <summary>
        /// Caches the last type read from a live parent, so the property still answers after the
        /// parent is dropped. Before any parent has been seen, it returns default(PortType).
        /// </summary>
        public PortType PortType
        {
            get
            {
                var actualPort = _impl;

                if (actualPort != null)
                    _portType = actualPort.PortType;
                return _portType;
            }
        }


        public IPortConfiguration Config
        {
            get
            {
                // Returns null instead of throwing once the parent is gone.
                var actual = _impl;
                return actual == null ? null : actual.Config;
            }
        }

        public void Open()
        {
            if (Options.HasFlag(ProxyOptions.IgnoreOpenCommand))
                return;

            var actual = _impl;

            actual?.Open();
        }

        public void Close()
        {
            if (Options.HasFlag(ProxyOptions.IgnoreCloseCommand))
                return;

            var actual = _impl;

            actual?.Close();
        }

        public bool IsOpen
        {
            get
            {
                // With IgnoreOpenCommand set, this reports true even with no parent or a closed
                // one.
                if (Options.HasFlag(ProxyOptions.IgnoreOpenCommand))
                    return true;
                var actual = _impl;
                return actual != null && actual.IsOpen;
            }
        }

        public void ClearBuffers()
        {
            var actual = _impl;

            actual?.ClearBuffers();
        }

        public byte[] ReadData()
        {
            var actual = _impl;
            // A dropped parent yields an empty array, never null.
            return actual != null ? actual.ReadData() : new byte[0];
        }

        public void WriteData(byte[] data)
        {
            var actual = _impl;

            actual?.WriteData(data);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PortProxy()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only unhooks from the current parent; the parent itself is neither closed nor disposed,
        /// and the finalizer path does nothing.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (disposing)
            {
                Detach(_impl);
            }
        }

        public override string ToString()
        {
            return String.Concat("PortProxy(", _impl.ToStringSafe(), ")");
        }
    }

    /// <summary> Forwards all calls to a parent port and reports sent and received data to callbacks. </summary>
    public class PortSnifferProxy : INotifyPort
    {
        /// <summary> Gets the parent port. </summary>
        /// <value> The parent port. </value>
        public INotifyPort ParentPort
        {
            get
            {
                return _impl;
            }
        }

        /// <summary> The parent port. </summary>
        private readonly INotifyPort _impl;

        /// <summary>
        /// _onTx receives data just before it is written, and _onRx receives incoming data before
        /// listeners do. Neither is null-checked, so both must be non-null.
        /// </summary>
        private Action<byte[]> _onTx;
        private Action<byte[]> _onRx;

        /// <summary>
        /// parentPort must be non-null, because Attach dereferences it immediately.
        /// </summary>
        public PortSnifferProxy(INotifyPort parentPort, Action<byte[]> onSend, Action<byte[]> onReceive)
        {
            _impl = parentPort;
            _onTx = onSend;
            _onRx = onReceive;
            Attach();
        }

        private void Attach()
        {
            _impl.NewDataReceived += _impl_NewDataReceived;
            _impl.PortClosed += _impl_PortClosed;
        }

        private void Detach()
        {
            _impl.NewDataReceived -= _impl_NewDataReceived;
            _impl.PortClosed -= _impl_PortClosed;
        }

        private void _impl_PortClosed(IPort sender, EventArgs args)
        {
            OnPortClosed(args);
        }

        /// <summary>
        /// The callback runs first, so an exception thrown from it keeps the event from reaching
        /// listeners.
        /// </summary>
        void _impl_NewDataReceived(object sender, DataEventArgs e)
        {
            _onRx(e.Buffer);
            OnNewDataReceived(e);
        }
        /// <summary> Event queue for all listeners interested in NewDataReceived events.</summary>
        public event EventHandler<DataEventArgs> NewDataReceived;

        protected virtual void OnNewDataReceived(DataEventArgs e)
        {
            NewDataReceived?.Invoke(this, e);
        }

        /// <summary> Event queue for all listeners interested in PortClosed events.</summary>
        public event PortClosedEventHandler PortClosed;

        protected virtual void OnPortClosed(EventArgs e)
        {
            PortClosed?.Invoke(this, e);
        }


        public PortType PortType
        {
            get
            {
                return _impl.PortType;
            }
        }

        public IPortConfiguration Config
        {
            get
            {
                return _impl.Config;
            }
        }

        public void Open()
        {
            _impl.Open();
        }

        public void Close()
        {
            _impl.Close();
        }

        public bool IsOpen
        {
            get
            {
                return _impl.IsOpen;
            }
        }

        public void ClearBuffers()
        {
            _impl.ClearBuffers();
        }

        public byte[] ReadData()
        {
            return _impl.ReadData();
        }

        public void WriteData(byte[] data)
        {
            // Data is reported before the write, so the sniffer sees it even if WriteData then
            // throws.
            _onTx(data);
            _impl.WriteData(data);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PortSnifferProxy()
        {
            Dispose(false);
        }

        /// <summary>
        /// Unhooks from the parent only; the parent port stays open and undisposed.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (disposing)
            {
                Detach();
            }
        }
    }
}
