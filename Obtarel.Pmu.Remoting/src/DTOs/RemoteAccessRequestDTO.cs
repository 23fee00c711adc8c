/*
 * Sends remote access requests for several devices at once. Each entry names a device, a request
 * type and a data string.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 32 )]
    public class RemoteAccessRequestDTO : IInterProcMessage
    {
        /// <summary>
        /// The list is owned by this object and has no setter; senders add entries to it and
        /// deserialization fills the same instance.
        /// </summary>
        private readonly List<RemoteAccessPmuRequestDTO> _reqs = new List<RemoteAccessPmuRequestDTO>();

        [ProtoMember( 1 )]
        public List<RemoteAccessPmuRequestDTO> Requests
        {
            get { return _reqs; }
        }
    }

    [Serializable]
    [ProtoContract]
    public class RemoteAccessPmuRequestDTO
    {
        /// <summary>
        /// The parameterless constructor lets deserialization create an empty entry before setting
        /// its fields.
        /// </summary>
        public RemoteAccessPmuRequestDTO()
        {

        }

        public RemoteAccessPmuRequestDTO(int id, RemoteRequestType type, string data)
        {
            PmuId = id;
            Type = type;
            Data = data;
        }

        [ProtoMember( 1 )]
        public int PmuId { get; set; }

        [ProtoMember( 2 )]
        public RemoteRequestType Type { get; set; }

        [ProtoMember( 3 )]
        public string Data { get; set; }
    }
}
