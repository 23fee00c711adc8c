/*
 * Command with id 29 carrying a list of connection settings, one PmuConnDTO for each entry.
 */
using System.Collections.Generic;
using ProtoBuf;
using Obtarel.Connections.Ports;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 29 )]
    public class PmuConnSettingsCommand : IUserCommand
    {
        /// <summary>
        /// Get-only: protobuf-net fills this list in place through the getter, and the initialized
        /// field keeps it from being null.
        /// </summary>
        [ProtoMember(1)]
        public List<PmuConnDTO> Connections { get { return _connections; } }
        private readonly List<PmuConnDTO> _connections = new List<PmuConnDTO>();

    }

    [ProtoContract]
    public class PmuConnDTO
    {
        [ProtoMember(1)]
        public int? PmuId { get; set; }

        [ProtoMember( 2 )]
        public PortType PortType { get; set; }

        [ProtoMember( 3 )]
        public string PortName { get; set; }

        [ProtoMember( 4 )]
        public string BaudRate { get; set; }
    }
}
