/*
 * Inter-process messages describing one C37.118 output channel. C37118OutputChannelsStatusDTO
 * (code 11) holds the channel's source id, whether it is connected, its last connect and
 * disconnect times as long, the device ids it serves, and two nested stream records.
 * C37117StreamInfoDTO (code 41) describes one stream: text values for Tx and Rx, last receive and
 * send times, and local and remote ports as strings.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc(11)]
    public class C37118OutputChannelsStatusDTO : IInterProcMessage
    {
        [ProtoMember(1)] public int SourceId { get; set; }
        [ProtoMember(2)] public bool Connected { get; set; }
        [ProtoMember(3)] public long LastTimeConnected { get; set; }
        [ProtoMember(4)] public long LastTimeDisconnected { get; set; }
        /// <summary>
        /// An array member with no initialiser, so it is null when nothing has been set and no
        /// items are read.
        /// </summary>
        [ProtoMember(5)] public int[] Devices { get; set; }
        /// <summary>
        /// The data stream and configuration stream share the same record type; each can be null
        /// when not set.
        /// </summary>
        [ProtoMember(6)] public C37117StreamInfoDTO DataStream { get; set; }
        [ProtoMember(7)] public C37117StreamInfoDTO CfgStream { get; set; }
    }
    /// <summary>
    /// Carries its own ProtoInterProc code, 41, but here it is also nested inside the channel
    /// status as fields 6 and 7.
    /// </summary>
    [ProtoContract]
    [ProtoInterProc(41)]
    public class C37117StreamInfoDTO : IInterProcMessage
    {
        [ProtoMember(1)] public string Tx { get; set; }
        [ProtoMember(2)] public string Rx { get; set; }
        [ProtoMember(3)] public long LastRxTime { get; set; }
        [ProtoMember(4)] public long LastTxTime { get; set; }
        [ProtoMember(5)] public string LocalPort { get; set; }
        [ProtoMember(6)] public string RemotePort { get; set; }
    }
}
