/*
 * Connection selector for views with no baud-rate or text-box controls. Ports always come from the
 * port-name combo, and BaudRate is a DummySelector, so PortDetectionFormHelper's baud updates have
 * no visible effect. Validity needs a real selected port. Each type change shows the port combo
 * only while that holds.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;

namespace Obtarel.Connections.ConfigForms
{
    public class FixedBaudrateComboConnectionSelector : IConnectionSelector
    {
        private readonly IContainer _container;
        private readonly ComboBox _cbConnType;
        private readonly ComboBox _cbPortName;

        public FixedBaudrateComboConnectionSelector(IContainer container, ComboBox connType, ComboBox portName)
        {
            // A form's Container is null at run time: then one disposed with the controls holds the timer.
            _container = container ?? new Container();
            if (container == null) connType.Disposed += (s, e) => _container.Dispose();
            _cbConnType = connType;
            _cbPortName = portName;  

            _cbConnType.SelectedIndexChanged += _cbConnType_SelectedIndexChanged;
        }

        private void _cbConnType_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnConnectionTypeChanged(sender, e);
        }

        private PortType SelectedPort => PortDetectionFormHelper.ParsePortType(_cbConnType.SelectedItem as string);

        protected bool IsPortDefinedByNumberOnly
        {
            get
            {
                var portType = SelectedPort;
                if (portType == PortType.TCP
                    || portType == PortType.COM10
                    || portType == PortType.COM9)
                    return true;
                return false;
            }
        }

        #region IConnectionSelector members

        public virtual IContainer ParentContainer => _container;
        public virtual IItemSelector ConnectionType => new ComboSelector(_cbConnType);

        public virtual IItemSelector PortName
        {
            get
            {
                // Returns a combo adapter for every type, TCP, COM9 and COM10 included.
                return new ComboSelector(_cbPortName);
            }
        }

        public virtual IItemSelector BaudRate
        {
           get => new DummySelector();
        }

        /// <summary>
        /// False when the combo is empty or shows the "None found." placeholder.
        /// </summary>
        public bool ArePortParamsValid => _cbPortName.Items.Count > 0 &&
                                          _cbPortName.SelectedItem as string != PortDetectionFormHelper.EmptyItem;

        public bool Enabled
        {
            get => _cbConnType.Enabled;
            set
            {
                _cbConnType.Enabled = value;
                _cbPortName.Enabled = value;
            }
        }

        public event EventHandler ConnectionTypeChanged;

        protected virtual void OnConnectionTypeChanged(object sender, EventArgs e)
        {
            var portType = SelectedPort;

            ConnectionTypeChanged?.Invoke(sender, e);

            // Decided from the port list as it stands after ConnectionTypeChanged lets the helper
            // reload ports for the new type.
            _cbPortName.Visible = ArePortParamsValid;
        }
        #endregion
    }
}
