/*
 * Describes one stream as a protobuf-net message: a required stream type, one required PMU-side
 * port config and a repeated list of PDC-side port configs. Unknown wire fields are kept through
 * IExtensible.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
    [global::System.Serializable, global::ProtoBuf.ProtoContract(Name = @"PB_StreamSettings")]
    public class PBStreamSettings : global::ProtoBuf.IExtensible
    {
        public override string ToString()
        {
            // String.Join uses each PBPortCfg's ToString. An empty PdcLink list prints an empty
            // first part.
            return String.Format("(WAM->CORE Link:{0}; CORE->PMU link:{1})", String.Join(", ", this.PdcLink), this.PmuLink);
        }

        public PBStreamSettings() { }

        private PBPmuStreamType _streamType;
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"streamType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public PBPmuStreamType StreamType
        {
            get { return _streamType; }
            set { _streamType = value; }
        }


        private PBPortCfg _pmuLink;
        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"pmuLink", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public PBPortCfg PmuLink
        {
            get { return _pmuLink; }
            set { _pmuLink = value; }
        }


        /// <summary>
        /// The list is readonly and exposed without a setter, so deserialized field-3 entries are
        /// appended here. Field 3 may be absent.
        /// </summary>
        private readonly List<PBPortCfg> _pdcLink = new List<PBPortCfg>();
        [global::ProtoBuf.ProtoMember(3, Name = @"pdcLink", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<PBPortCfg> PdcLink
        {
            get { return _pdcLink; }
        }

        private IExtension extensionObject;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        { return Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
    }
}
