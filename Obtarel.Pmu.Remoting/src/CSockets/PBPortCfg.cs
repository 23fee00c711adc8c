/*
 * Protocol-buffer message that describes one communication port: its type, an IPv4 address packed
 * into a uint, and a port number. All three fields are required. protobuf-net reads and writes the
 * message through the attributed properties. Fields it does not recognise are kept in the
 * extension object, so a read-then-write round trip does not drop them.
 */
using System;
using System.Net;
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.CSockets
{
    #region PB_PortCfg

    [ProtoContract(Name = @"PB_PortCfg")]
    [Serializable]
    public class PBPortCfg : IExtensible
    {
        public override string ToString()
        {
            return string.Format("[{0}:{1}]", new IPAddress(_ipAddress), Port);
        }
        
        /// <summary>
        /// With IsRequired set, the value is written even when it equals the enum's zero value;
        /// TwosComplement encodes it as a plain varint.
        /// </summary>
        [ProtoMember(1, IsRequired = true, Name = @"type", DataFormat = DataFormat.TwosComplement)]
        public PBCommPortType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// The address travels as a varint-encoded uint rather than a string or byte array; see
        /// ToString for how its bytes map to octets.
        /// </summary>
        [ProtoMember(2, IsRequired = true, Name = @"ipAddress", DataFormat = DataFormat.TwosComplement)]
        public uint IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        [ProtoMember(3, IsRequired = true, Name = @"port", DataFormat = DataFormat.TwosComplement)]
        public uint Port
        {
            get { return _port; }
            set { _port = value; }
        }


        private PBCommPortType _type;

        private uint _ipAddress;

        private uint _port;

        /// <summary>
        /// Holds wire fields that match no ProtoMember; it is created only when GetExtensionObject
        /// is called with createIfMissing true, otherwise it can stay null.
        /// </summary>
        IExtension extensionObject;

        #region Implementation of IExtensible

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        #endregion
    }

    #endregion
}
