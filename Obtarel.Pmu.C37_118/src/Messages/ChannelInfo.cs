/*
 * Abstract base holding a channel name, which protobuf-net serializes as field 1 for every derived
 * channel type.
 */
using System;
using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    /// An abstract message defining base for the PMU channel information.
    /// </summary>
    [ProtoContract]
    public abstract class ChannelInfo
    {
        /// <summary>
        /// Channel name.
        /// </summary>
        [ProtoMember(1)]
        public String Name { get; set; }

        public ChannelInfo(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Leaves Name null; by default, protobuf-net creates objects with a parameterless
        /// constructor before it fills in their members.
        /// </summary>
        public ChannelInfo() { }
    }
}
