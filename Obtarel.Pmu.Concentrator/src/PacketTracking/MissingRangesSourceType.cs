namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>
    /// The source of a request
    /// </summary>
    internal enum MissingRangesSourceType
    {
        /// <summary>The initial value when the request is not set by the user.</summary>
        Undefined,
        /// <summary>This is a plain request without any time penalty or overload. The packets will remain in cache.</summary>
        GuiRequest,
        /// <summary>This request is for fixing packet drops</summary>
        DroppedPacketTracker,
        /// <summary>This request is for low resolution pkts</summary>
        LowResPacketTracker,
        /// <summary>this request is for higher resolution packets</summary>
        DetailedExportPacketTracker,
        /// <summary>this request is for higher resolution packets for events</summary>
        EventDetailsFullRequestPacketTracker,
        /// <summary>This request is issued by the gui flag processor to create the alerts details</summary>
        PacketFlagsAlerter
    }
}
