/*
 * View contract used by PortDetectionFormHelper: item selectors for type, port and baud rate, a
 * validity check, an enable switch and a type-change event.
 */
using System;
using System.ComponentModel;

namespace Obtarel.Connections.ConfigForms
{
    public interface IConnectionSelector
    {
        IContainer ParentContainer { get; }
        IItemSelector ConnectionType { get; }
        IItemSelector PortName { get; }
        IItemSelector BaudRate { get; }
        bool Enabled { get; set; }
        bool ArePortParamsValid { get; }
        event EventHandler ConnectionTypeChanged;
    }
}
