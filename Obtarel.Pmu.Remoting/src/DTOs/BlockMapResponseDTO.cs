/*
 * Inter-process message (code 9) that carries a device's block map. The overall packet range is
 * flattened into TotalStart and TotalEnd, and each status range becomes a PacketStatusRangeDTO in
 * Map. The constructor builds the message from a live map on the sending side. ToRangeMapView
 * rebuilds a read-only IRangeMapView on the receiving side, wrapping the decoded ranges in a fixed
 * snapshot.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using ProtoBuf;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc(9)]
    public class BlockMapResponseDTO : IInterProcMessage
    {
        public BlockMapResponseDTO()
        {
        }

        /// <summary>
        /// A null totalRange leaves TotalStart and TotalEnd at 0. The indexable argument is
        /// enumerated directly, so passing null throws.
        /// </summary>
        public BlockMapResponseDTO(int pmuId, Range<uint> totalRange, IIndexable<IStatusRange<PacketInfo>> indexable)
        {
            DeviceId = pmuId;
            if (totalRange != null)
            {
                TotalStart = totalRange.Start;
                TotalEnd = totalRange.End;
            }

            foreach (var element in indexable)
            {
                _map.Add(PacketStatusRangeDTO.From(element));
            }
        }

        [ProtoMember(1)]
        public int DeviceId { get; set; }

        [ProtoMember(2)]
        public uint TotalStart { get; set; }

        [ProtoMember(3)]
        public uint TotalEnd { get; set; }

        [ProtoMember(4)]
        public List<PacketStatusRangeDTO> Map
        {
            get { return _map; }
        }

        /// <summary>
        /// Readonly and pre-created so that both the constructor and protobuf-net decoding append
        /// into it.
        /// </summary>
        private readonly List<PacketStatusRangeDTO> _map = new List<PacketStatusRangeDTO>();

        /// <summary>
        /// The total range is rebuilt only when Map has entries; an empty map yields a null total
        /// range. A message built with ranges but a null totalRange gives a range from 0 to 0. Each
        /// entry is converted once, here, into the indexable that the view holds.
        /// </summary>
        public IRangeMapView<PacketInfo> ToRangeMapView()
        {
            return new MapView(
                            Map.Count > 0 ? Range.Create(TotalStart, TotalEnd) : null,
                            Map.Select(r => r.ToPacketInfoStatusRange()).AsIndexable()
                            );
        }

        /// <summary>
        /// Fixed view over ranges decoded from a message. Its contents are set in the constructor
        /// and do not change afterwards.
        /// </summary>
        private class MapView : IRangeMapView<PacketInfo>
        {
            private readonly Range<uint> _totalRange;
            private readonly IIndexable<IStatusRange<PacketInfo>> _ranges;

            public MapView(Range<uint> totalRange, IIndexable<IStatusRange<PacketInfo>> ranges)
            {
                _totalRange = totalRange;
                _ranges = ranges;
            }

            public event EventHandler<EventArgs<Range<uint>>> RangeChanged;

            /// <summary>
            /// True when at least one range was decoded; this matches ToRangeMapView passing a
            /// non-null total range.
            /// </summary>
            public bool ContainsItems { get { return _ranges.Length > 0; } }

            public Range<uint> TotalMapRange { get { return _totalRange; } }

            public IIndexable<IStatusRange<PacketInfo>> GetRangesImage()
            {
                return _ranges;
            }

            protected virtual void OnRangeChanged(Range<uint> r)
            {
                var handler = RangeChanged; if (handler != null) handler(this, new EventArgs<Range<uint>>(r));
            }
        }
    }
}
