using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// The local trigger table of one device, as read from it or to be sent to it.
    /// </summary>
    public class LocalTriggerSetup
    {
        public int PmuId { get; set; }
        public FixedDecimal3 NominalVoltage { get; set; }
        /// <summary>
        /// Set when the parser multiplied the device's value by sqrt(3); the send command divides it back.
        /// </summary>
        public bool NominalVoltageTimesSqrt3 { get; set; }
        public byte ConfigCounter { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public List<LocalTrigger> Triggers { get; } = new List<LocalTrigger>();

        public override string ToString() => $"Trigger setup of Pmu {PmuId}: UNom {NominalVoltage}, config {ConfigCounter}, {Triggers.Count} triggers";
    }
}
