/*
 * Drives an IConnectionSelector view. It fills the connection-type list from the supported types,
 * then refreshes the port list and baud rates for the selected type on every type change and on a
 * one-second UI timer. After each refresh it asks the view whether its port entries are valid and
 * stores the answer in ReadyToConnect, raising ReadyToConnectChanged only when the value flips.
 * Port types are shown as localized names and parsed back by ParsePortType.
 */
namespace Obtarel.Connections.ConfigForms
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using Ports;
    using Extensions;
    using Obtarel.Reflection;
    using log4net;

    /// <summary>
    /// Handles combo box population with available connection types, port names and baud rates. Timer based.
    /// </summary>
    public class PortDetectionFormHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PortDetectionFormHelper));

        #region Fields

        IConnectionSelector _view;
        /// <summary>
        /// A Windows Forms timer, so ticks run on the UI thread and never overlap with control
        /// event handlers.
        /// </summary>
        private System.Windows.Forms.Timer _portQueryTimer;
        readonly PortType[] _supportedTypes;
        private bool _readyToConnect;

        /// <summary>
        /// Placeholder shown when a type has no ports; the selectors' ArePortParamsValid treats it
        /// as an invalid choice.
        /// </summary>
        public static string EmptyItem => "None found.";
        /// <summary>
        /// Single baud-rate entry shown when a type reports no rates.
        /// </summary>
        public static string NotSupported => "Not supported";

        #endregion

        #region ctor

        /// <summary>
        /// C'tor.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="supportedTypes">Only those will be visible in the form.</param>
        public PortDetectionFormHelper(IConnectionSelector view, IEnumerable<PortType> supportedTypes)
        {
            _supportedTypes = supportedTypes.ToArray();

            _view = view;
            // Items are set before the subscription below, so the selection change this triggers
            // is not forwarded. That is why LoadPortNames is called explicitly afterwards.
            _view.ConnectionType.Items = GetConnectionTypes().Select(Localization.GetLocalizedName);
            _view.ConnectionTypeChanged += _view_ConnectionTypeChanged;

            LoadPortNames();

            _portQueryTimer = new System.Windows.Forms.Timer();
            // Ports are queried again every 1000 ms while the timer is enabled.
            _portQueryTimer.Interval = 1000;
            _portQueryTimer.Tick += _portQueryTimer_Tick;
            _portQueryTimer.Start();
            _view.ParentContainer?.Add(_portQueryTimer);
        }

        /// <summary>
        /// Offers the FTDI, serial and TCP client types.
        /// </summary>
        public PortDetectionFormHelper(IConnectionSelector view)
            : this(view, new[] { PortType.Ftdi, PortType.Serial, PortType.TCP })
        {
        }
        #endregion
        #region Event handlers

        private void _view_ConnectionTypeChanged(object sender, EventArgs e)
        {
            LoadPortNames();
        }

        void _portQueryTimer_Tick(object sender, EventArgs e)
        {
            // Skips the refresh once Enabled has switched polling off.
            if (_portQueryTimer.Enabled)
                LoadPortNames();
        }

        #endregion

        #region Methods override

        /// <summary>
        /// Returns a list of connection types to show in the combobox.
        /// </summary>
        /// <returns></returns>
        protected virtual IEnumerable<PortType> GetConnectionTypes()
        {
            return _supportedTypes;
        }

        #endregion

        #region Methods
        private void LoadPortNames()
        {
            var items = PortInfo.GetPortNames(SelectedPortType);
            if (items.Length > 0)
            {
                // The list is replaced only when it differs, because ComboSelector resets the
                // selection on every replace. A tick with unchanged ports therefore keeps the
                // user's choice.
                if (!_view.PortName.Items.ContainsSameItemsAs(items))
                {
                    _view.PortName.Items = items;
                }
            }
            else
            {
                Log.Debug("Port type ", SelectedPortType, ": no ports found");
                // For example, with no serial ports present the list becomes just the placeholder,
                // which makes ArePortParamsValid false.
                _view.PortName.Items = EmptyItem.AsSingleEnumerable();
            }
            // Validity is read after the list update, so it reflects the current items and
            // selection.
            ReadyToConnect = _view.ArePortParamsValid;
            LoadBaudRates();
        }
        #endregion
        private void LoadBaudRates()
        {
            // Rates are compared as strings. A type without rates yields a single NotSupported
            // entry, never an empty list.
            var baudRatesList = PortInfo.GetBaudRates(SelectedPortType).Select(i => i.ToString()).DefaultIfEmpty(NotSupported);
            if (!baudRatesList.ContainsSameItemsAs(_view.BaudRate.Items))
            {
                _view.BaudRate.Items = baudRatesList;
            }
        }

        /// <summary>
        /// Indicates if device is ready to connect, true.
        /// </summary>
        public bool ReadyToConnect
        {
            get => _readyToConnect;
            set
            {
                // Raises the event only on a real change, so listeners see transitions, not every
                // tick.
                if (_readyToConnect != value)
                {
                    Log.Debug("Ready to connect changed to ", value);
                    _readyToConnect = value;
                    OnReadyToConnectChanged(EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Turns polling and all view controls on or off together; the getter reports only the
        /// timer.
        /// </summary>
        public bool Enabled
        {
            get => _portQueryTimer.Enabled;
            set
            {
                _view.Enabled = value;
                _portQueryTimer.Enabled = value;
            }
        }

        /// <summary>
        /// Raised when ReadyToConnectChanged.
        /// </summary>
        [Description("Raised when ReadyToConnectChanged.")]
        public event EventHandler ReadyToConnectChanged;

        /// <summary>
        /// Raises the <see cref="ReadyToConnectChanged"/> event.
        /// </summary>
        [DebuggerStepThrough]
        protected virtual void OnReadyToConnectChanged(EventArgs e)
        {
            ReadyToConnectChanged?.Invoke(this, e);
        }

        public PortType SelectedPortType
        {
            // Parses the displayed localized name back to the enum, so every supported type's
            // localized name must map back to that same type.
            get => ParsePortType(_view.ConnectionType.SelectedItem);
            set => _view.ConnectionType.SelectedItem = Localization.GetLocalizedName(value);
        }

        public string SelectedPortName
        {
            get => _view.PortName.SelectedItem;
            // For TCP, COM9 and COM10 the view hands back a text-box selector, so this writes the
            // box text. Otherwise a name not in the combo list is ignored.
            set => _view.PortName.SelectedItem = value;
        }

        public string SelectedBaudRate
        {
            get => _view.BaudRate.SelectedItem;
            set => _view.BaudRate.SelectedItem = value;
        }

        public static PortType ParsePortType(string port) =>
            port.ToEnum<PortType>(Localization.GetLocalizedName);
    }
}
