/*
 * Splits the output channel state into a read-only view for general consumers and an internal view
 * that adds setters; C37118OutputChannelState implements both.
 */
using static Obtarel.Pmu.Concentrator.Settings;
using Obtarel.Pmu.Concentrator.C37_118;

namespace Obtarel.Pmu.Concentrator.C37_118
{
    public interface IC37118OutputChannelState
    {
        PdcConnection ConnectionSettings { get; }
        int SourceId { get; }
        bool Connected { get; }
        long TimeLastDisconnected { get; }
        long TimeLastConnected { get; }
        C37117StreamInfo DataStreamInfo { get; }
        C37117StreamInfo CfgStreamInfo { get; }
    }

    /// <summary>
    /// Writable view for the channel owner; public consumers see the read-only interface.
    /// </summary>
    internal interface IC37118OutputChannelStateInternal : IC37118OutputChannelState
    {
        /// <summary>
        /// new hides the getter-only member of the same name, so the property is writable through
        /// this interface.
        /// </summary>
        new PdcConnection ConnectionSettings { get; set; }
        new bool Connected { get; set; }
        new long TimeLastDisconnected { get; set; }
        new long TimeLastConnected { get; set; }
    }
}
