/*
 * Maps a link's settings to and from a protobuf message through protobuf-net attributes. Numbered
 * fields 1–9 carry the source id, output masks, reporting rate, voltage thresholds, device type,
 * the current-inversion flag and a repeated list of per-stream settings. Five fields must be
 * present when decoding; the others fall back to their defaults. AlvedexId and ParentLinkConfig
 * carry no ProtoMember attribute, so the serializer never writes or reads them and they hold only
 * what local code assigns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Remoting.CSockets
{
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"PB_LinkSettings")]
    public class PBLinkSettings : global::ProtoBuf.IExtensible
    {
        private uint _sourceId;

        private uint _defaultOutputState;

        private uint _controllableOutputs;

        private uint _reportingRate;

        private float _nominalVoltage;

        private float _minPercentVoltageForAngleTriggering;

        private PBDevType _deviceType;

        private bool _invertedCurrent;

        public uint AlvedexId { get; set; }

        public Obtarel.Pmu.Entities.C37linkConfig ParentLinkConfig { get; set; }

        public override string ToString()
        {
            // Each stream's own ToString output is joined with commas. An empty Streams list
            // leaves the last part blank.
            return String.Format("WAM:{0},C37:{1},Streams:{2}", this.AlvedexId, this.SourceId, this._streams.StringJoin(','));
        }

        public PBLinkSettings() { }

        /// <summary>
        /// There is no setter, so callers and the deserializer fill this same list instance rather
        /// than replacing it.
        /// </summary>
        private readonly List<PBStreamSettings> _streams = new List<PBStreamSettings>();
        /// <summary>
        /// IsRequired means a message that lacks this field cannot be decoded. The uint is written
        /// as a plain varint.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"sourceId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public uint SourceId
        {
            get { return _sourceId; }
            set { _sourceId = value; }
        }

        /// <summary>
        /// Because of DefaultValue, protobuf-net does not write this optional field when its value
        /// is 0, and a reader that finds it missing leaves it at 0.
        /// </summary>
        [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"defaultOutputState", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(default(uint))]
        public uint DefaultOutputState
        {
            get { return _defaultOutputState; }
            set { _defaultOutputState = value; }
        }

        [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"controllableOutputs", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(default(uint))]
        public uint ControllableOutputs
        {
            get { return _controllableOutputs; }
            set { _controllableOutputs = value; }
        }

        [global::ProtoBuf.ProtoMember(4, IsRequired = true, Name = @"reportingRate", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public uint ReportingRate
        {
            get { return _reportingRate; }
            set { _reportingRate = value; }
        }


        /// <summary>
        /// FixedSize stores the float as 4 raw bytes instead of a varint.
        /// </summary>
        [global::ProtoBuf.ProtoMember(5, IsRequired = true, Name = @"nominalVoltage", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
        public float NominalVoltage
        {
            get { return _nominalVoltage; }
            set { _nominalVoltage = value; }
        }

        [global::ProtoBuf.ProtoMember(6, IsRequired = true, Name = @"minPercentVoltageForAngleTriggering", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
        public float MinPercentVoltageForAngleTriggering
        {
            get { return _minPercentVoltageForAngleTriggering; }
            set { _minPercentVoltageForAngleTriggering = value; }
        }

        [global::ProtoBuf.ProtoMember(7, IsRequired = true, Name = @"deviceType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public PBDevType DeviceType
        {
            get { return _deviceType; }
            set { _deviceType = value; }
        }

        [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"invertedCurrent", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(false)]
        public bool InvertedCurrent
        {
            get { return _invertedCurrent; }
            set { _invertedCurrent = value; }
        }
        /// <summary>
        /// This repeated field has no IsRequired flag, so a message with no streams is valid.
        /// During deserialization, decoded elements are appended to the existing list.
        /// </summary>
        [global::ProtoBuf.ProtoMember(9, Name = @"streams", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<PBStreamSettings> Streams
        {
            get { return _streams; }
        }
        /// <summary>
        /// Holds any wire fields that are not in this contract. It is created lazily by
        /// Extensible.GetExtensionObject when createIfMissing is true, so unknown fields survive a
        /// round trip.
        /// </summary>
        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
