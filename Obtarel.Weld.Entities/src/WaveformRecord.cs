/*
 * Concrete waveform record for protobuf-net: header and properties are fields 1 and 2, and
 * waveform properties and series are fields 3 and 4.
 */
using ProtoBuf;
using Obtarel.Collections;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    public class WaveformRecord : IObtarelWeldRecord, IWaveformRecord {
        [ProtoMember(1)]
        public IRecordListEntry Header { get; set; }

        [ProtoMember(2)]
        public IRecordInfo Properties { get; set; }

        [ProtoMember(3)]
        public WaveformProperties WfProperties { get; set; }

        [ProtoMember(4)]
        public ISeries[] Series { get; set; }

        /// <summary>
        /// Gives every member a non-null default, with Series as an empty array, so a new record
        /// can be read without null checks.
        /// </summary>
        public WaveformRecord() {
            WfProperties = new WaveformProperties();
            Header = new RecordListEntry();
            Properties = new RecordInfo();
            Series = new ISeries[0];
        }
    }
}
