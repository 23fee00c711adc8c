/*
 * Forwards every member of IPmuContextInternal to the record held in _impl, so callers keep one
 * reference while the record behind it changes through ActualInstance. Change notices from the
 * current record go through ctx_PropertyChanged into OnPropertyChanged, so observers subscribe to
 * this object alone. The constructor installs a new PmuContext through the same setter, and
 * Dispose clears it, so the handler is attached and detached in step with the record.
 */
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;
using System.ComponentModel;
using System.Diagnostics;
using System;
using Obtarel.Proxy;
using Obtarel.Pmu.Concentrator.FlashUpload;

namespace Obtarel.Pmu.Concentrator.PmuState
{
    internal class PmuContextProxy : IPmuContextInternal, IProxy<IPmuContextInternal>, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The sender is this object, not the inner record, so observers see the same sender
            // whichever record is current.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [Conditional("DEBUG")]
        private void VerifyProperty(string propertyName)
        {
            Type type = this.GetType();

            if (type.GetProperty(propertyName) == null)
            {
                Debug.Fail(String.Format("OnPropertyChanged was invoked with invalid property name {0}. {0} is not a public property of {1}.", propertyName, type.FullName));
            }
        }

        /// <summary>
        /// The null check lets the ActualInstance setter accept null and run while _impl is still
        /// unset.
        /// </summary>
        private void AttachHandlers(IPmuContextInternal ctx)
        {
            if (ctx == null)
                return;
            ctx.PropertyChanged += ctx_PropertyChanged;
        }


        private void DetachHandlers(IPmuContextInternal ctx)
        {
            if (ctx == null)
                return;
            ctx.PropertyChanged -= ctx_PropertyChanged;
        }

        /// <summary>
        /// Only the property name is passed on; the inner record as sender is dropped.
        /// </summary>
        private void ctx_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        private IPmuContextInternal _impl;

        public IPmuContextInternal ActualInstance
        {
            get { return _impl; }
            set
            {
                // Detaching before the swap stops the old record's notices from reaching
                // observers. Assigning the same instance again detaches and then re-attaches it,
                // so it is never subscribed twice. The swap itself raises no PropertyChanged, even
                // though every value may now differ.
                DetachHandlers(_impl);
                _impl = value;
                AttachHandlers(_impl);
            }
        }

        /// <summary>
        /// Each member reads _impl directly, so it needs a record in place; after Dispose sets it
        /// to null, any access throws NullReferenceException.
        /// </summary>
        public bool ReceivedAnyValidData
        {
            get { return _impl.ReceivedAnyValidData; }
            set { _impl.ReceivedAnyValidData = value; }
        }

        public bool ReceivedFunctions
        {
            get { return _impl.ReceivedFunctions; }
            set { _impl.ReceivedFunctions = value; }
        }

        public int PmuId
        {
            get { return _impl.PmuId; }
            set { _impl.PmuId = value; }
        }

        public string Name
        {
            get { return _impl.Name; }
            set { _impl.Name = value; }
        }

        public IFwVersion FwVersion
        {
            get { return _impl.FwVersion; }
            set { _impl.FwVersion = value; }
        }

        public IObtarelLinkInfo ObtarelLink
        {
            get { return _impl.ObtarelLink; }
            set { _impl.ObtarelLink = value; }
        }

        public DeviceFunctionsInfo Functions
        {
            get { return _impl.Functions; }
            set { _impl.Functions = value; }
        }

        public PmuProperties Properties
        {
            get { return _impl.Properties; }
            set { _impl.Properties = value; }
        }

        public string SerialNumber
        {
            get { return _impl.SerialNumber; }
            set { _impl.SerialNumber = value; }
        }

        public int GridFrequency
        {
            get { return _impl.GridFrequency; }
            set { _impl.GridFrequency = value; }
        }

        public GpsLocation GpsLocation
        {
            get { return _impl.GpsLocation; }
            set { _impl.GpsLocation = value; }
        }

        public long AlternativeId
        {
            get { return _impl.AlternativeId; }
            set { _impl.AlternativeId = value; }
        }

        /// <summary>
        /// Read-only here; the mode changes only through ChangeCurrentMode, which the inner record
        /// handles.
        /// </summary>
        public PmuMode CurrentMode
        {
            get { return _impl.CurrentMode; }
        }

        public ICapabilities Capabilities
        {
            get { return _impl.Capabilities; }
        }

        public void ChangeCurrentMode(PmuMode newMode, string reason)
        {
            _impl.ChangeCurrentMode(newMode, reason);
        }


        public void ChangeTargetMode(PmuMode newMode, string reason)
        {
            _impl.ChangeTargetMode(newMode, reason);
        }

        public PmuMode TargetMode
        {
            get { return _impl.TargetMode; }
        }

        public UploadState UploadState
        {
            get { return _impl.UploadState; }
        }

        public PmuContextProxy()
        {
            // Goes through the setter rather than _impl so the change handler is attached from the
            // start.
            ActualInstance = new PmuContext();
        }

        public void Dispose()
        {
            // Setting null detaches the handler from the current record, so the record no longer
            // holds a reference to this object through the event.
            ActualInstance = null;
        }
    }
}
