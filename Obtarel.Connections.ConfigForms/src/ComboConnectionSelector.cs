/*
 * Maps IConnectionSelector onto the dialog's controls: a type combo, a port-name combo, a text box
 * shared by TCP addresses and number-only COM9/COM10 ports, and a baud combo with its label. A
 * type change first swaps which port control is visible and rewrites the text box to suit the new
 * type, then raises ConnectionTypeChanged. Each selector property returns a new adapter over the
 * controls, so PortName switches between combo and text box as the selected type changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;

namespace Obtarel.Connections.ConfigForms
{
    public class ComboConnectionSelector : IConnectionSelector
    {
        private readonly IContainer _container;
        private readonly ComboBox _cbConnType;
        private readonly ComboBox _cbPortName;
        private readonly ComboBox _cbBaudRates;
        private readonly Label _lblBaudRates;
        private readonly TextBox _tbTcpPortNumber;

        public ComboConnectionSelector(IContainer container, ComboBox connType, ComboBox portName, ComboBox baudRates, Label baudRatesLbl, TextBox tcpPortNumber)
        {
            // A form's Container is null at run time: then one disposed with the controls holds the timer.
            _container = container ?? new Container();
            if (container == null) connType.Disposed += (s, e) => _container.Dispose();
            _cbConnType = connType;
            _cbPortName = portName;
            _cbBaudRates = baudRates;
            _lblBaudRates = baudRatesLbl;
            _tbTcpPortNumber = tcpPortNumber;

            _cbConnType.SelectedIndexChanged += _cbConnType_SelectedIndexChanged;
        }
        private void _cbConnType_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnConnectionTypeChanged(sender, e);
        }

        private PortType SelectedPort => PortDetectionFormHelper.ParsePortType(_cbConnType.SelectedItem as string);

        /// <summary>
        /// COM9 and COM10 are entered as a bare number in the text box.
        /// </summary>
        protected bool IsPortDefinedByNumberOnly
        {
            get
            {
                var portType = SelectedPort;
                return portType == PortType.COM10 || portType == PortType.COM9;
            }
        }

        /// <summary>
        /// TCP, COM9 and COM10 use the text box; every other type uses the enumerated port combo.
        /// </summary>
        protected bool CanPortsBeEnumerated
        {
            get
            {
                var portType = SelectedPort;
                return portType != PortType.TCP 
                    && portType != PortType.COM10
                    && portType != PortType.COM9;
            }
        }

        #region IConnectionSelector members

        public virtual IContainer ParentContainer => _container;
        public virtual IItemSelector ConnectionType => new ComboSelector(_cbConnType);

        public virtual IItemSelector PortName
        {
            get
            {
                // Evaluated on each access, so callers get the text box or the combo according to
                // the type selected at that moment.
                if(!CanPortsBeEnumerated) return new TextBoxSelector(_tbTcpPortNumber);
                return new ComboSelector(_cbPortName);
            }
        }

        public virtual IItemSelector BaudRate
        {
            get => new ComboSelector(_cbBaudRates, ComboSelector.Options.SelectMaxValueOnChange);
        }

        public bool ArePortParamsValid
        {
            get
            {
                // For example, "8000" is valid, "70000" fails the 65535 limit and "abc" fails to
                // parse.
                if (IsPortDefinedByNumberOnly)
                {
                    if (!int.TryParse(_tbTcpPortNumber.Text, out int i))
                        return false;

                    return i < ushort.MaxValue + 1;
                }
                if (!CanPortsBeEnumerated && SelectedPort == PortType.TCP)
                {
                    return !_tbTcpPortNumber.Text.IsNullOrEmpty() && _tbTcpPortNumber.Text.Contains(":");
                }

                // Enumerated types need a selected real port, not the "None found." placeholder.
                return _cbPortName.Items.Count > 0 &&
                       _cbPortName.SelectedItem as string != PortDetectionFormHelper.EmptyItem;

            }
        }

        public bool Enabled
        {
            get => _cbConnType.Enabled;
            set
            {
                _cbConnType.Enabled = value;
                _cbPortName.Enabled = value;
                _cbBaudRates.Enabled = value;
                _tbTcpPortNumber.Enabled = value;
            }
        }

        public event EventHandler ConnectionTypeChanged;

        protected virtual void OnConnectionTypeChanged(object sender, EventArgs e)
        {
            var portType = SelectedPort;
            var isNumberOnly = portType == PortType.COM10 || portType == PortType.COM9;

            if (!CanPortsBeEnumerated)
            {
                _tbTcpPortNumber.Visible = true;
                _cbPortName.Visible = false;
                // Allows 5 characters for a port number and 21 for an IPv4 address with a port.
                _tbTcpPortNumber.MaxLength = isNumberOnly ? "12345".Length : "255.255.255.255:12345".Length;
                if (portType == PortType.TCP && !_tbTcpPortNumber.Text.Contains(':'))
                {
                    var portNo = 8000;
                    if (!int.TryParse(_tbTcpPortNumber.Text, out portNo))
                        portNo = 8000;
                    _tbTcpPortNumber.Text = "127.0.0.1:" + portNo;
                }
                else if (isNumberOnly && _tbTcpPortNumber.Text.Contains(':'))
                {
                    _tbTcpPortNumber.Text = _tbTcpPortNumber.Text.Substring(_tbTcpPortNumber.Text.IndexOf(':') + 1);
                }
            }
            else
            {
                _tbTcpPortNumber.Visible = false;
                _cbPortName.Visible = true;
            }


            // The baud combo and its label are hidden for types that report no rates.
            _cbBaudRates.Visible = _lblBaudRates.Visible = PortInfo.GetBaudRates(portType).IsNotEmpty();

            // Raised last, so the helper's refresh sees the visibility and text set above.
            ConnectionTypeChanged?.Invoke(sender, e);
        }
        #endregion
    }
}
