/*
 * Command with IUserCommand id 1 carrying raw bytes; OverwriteList makes deserialization replace
 * any existing Data rather than merge into it.
 */
using System;
using ProtoBuf;
using Obtarel.Pmu.C37_118;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 1 )]
    public class BinaryUserCommand : IUserCommand
    {
        [ProtoMember( 1, OverwriteList = true )]
        public byte[] Data { get; set; }

        public BinaryUserCommand()
        {
        }

        public BinaryUserCommand( Byte[] data )
        {
            Data = data;
        }

    }
}
