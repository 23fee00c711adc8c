/*
 * Records the outcome of reading one SD block: the requested counter range, the frame range
 * actually found, the block and packet statuses and the parsed packet, if any. Fields are
 * readonly, and MoveStart returns a shifted copy instead of changing the instance. ToString builds
 * a one-line diagnostic that flags any block status other than None as a warning and appends a
 * packet summary.
 */
using System;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Extensions;
using System.Globalization;
namespace Obtarel.Pmu.DiskData
{
    public class SdFileBlockInfo
    {
        private readonly Range<UInt32> _readRange;
        private readonly FrameRange _range;
        private readonly SdBlockStatus _sdBlockStatus;
        private readonly PacketStatus _packetStatus;
        private readonly IRawPacket _packet;

        /// <summary>
        /// This is the counter range asked for, which can differ from the actual counters in Range.
        /// </summary>
        public Range<UInt32> RequestedSdCounterRange { get { return _readRange; } }
        public FrameRange Range { get { return _range; } }
        public SdBlockStatus Status { get { return _sdBlockStatus; } }
        public PacketStatus PacketStatus { get { return _packetStatus; } }
        public IRawPacket Packet { get { return _packet; } }

        public SdFileBlockInfo MoveStart(UInt32 newCounterStart, DateTime newTimeStart)
        {
            // The new counter start is applied to both the requested and the actual range, but the
            // new time start applies only to the actual range. The packet and both statuses carry
            // over unchanged.
            return new SdFileBlockInfo(_readRange.MoveStart(newCounterStart), _range.MoveStart(newCounterStart, newTimeStart), _packetStatus, _packet, _sdBlockStatus);
        }

        public SdFileBlockInfo(Range<UInt32> readRange, FrameRange range, PacketStatus packetStatus, IRawPacket packet, SdBlockStatus status)
        {
            _packet = packet;
            _readRange = readRange;
            _range = range;
            _sdBlockStatus = status;

            _packetStatus = packetStatus;
        }

        public override string ToString()
        {
            // Counters are padded to nine digits, and times are formatted with the invariant
            // culture so the output does not vary with locale.
            return "Requested {0:000000000} -> {1:000000000}, Actual:({2:000000000} -> {3:000000000}), Time:({4:yyyy-MM-dd.HH:mm:ss} -> {5:yyyy-MM-dd.HH:mm:ss}), {6}Packet:{7}".FormatWith(CultureInfo.InvariantCulture, 
                _readRange.Start,_readRange.End, _range.Counter.Start, _range.Counter.End, _range.Time.Start, _range.Time.End, this._sdBlockStatus == SdBlockStatus.None ? "" : "WARNING: " + _sdBlockStatus + " ", this.GetPacketInfo());
        }

        private string GetPacketInfo()
        {
            // A null packet means parsing produced nothing for this block.
            if (_packet == null) return "(nothing was parsed)";
            var offset = FrameRange.GetTimeToCounterOffset(_packet.Timestamp.ReportedTicks, (uint) _packet.Timestamp.MessageCounter);
            // A packet status of None is shown as DataFrame. The GPS status appears as two hex
            // digits, and the offset is the same time-to-counter offset FrameRangeGenerator uses
            // to group frames.
            return "[Pmu#{0},Status:{1},GPS:0x{2:X2},TTCoffset:{3:000000000}]".FormatWith(_packet.PmuId, _packet.Status == PacketStatus.None ? "DataFrame" : _packet.Status.ToString(), (int)(_packet.Timestamp.GpsStatus), offset);
        }


    }
}
