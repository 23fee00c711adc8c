/*
 * Wraps a user command object with the id of the device it targets.
 */
using ProtoBuf;
using Obtarel.Pmu.Remoting.UserCommands;


namespace Obtarel.Pmu.Remoting.DTOs
{
    [ ProtoContract ]
    [ ProtoInterProc( 38 ) ]
    public class UserCommandDTO : IInterProcMessage
    {
        public UserCommandDTO()
        {

        }

        public UserCommandDTO(int pmuId, IUserCommand cmd)
        {
            // cmd is checked before it is stored. The parameterless constructor, used by
            // deserialization, leaves Command null until it is filled.
            cmd.ThrowIfNull( "cmd" );
            Command = cmd;
            PmuId = pmuId;
        }

        [ProtoMember(1)]
        public int PmuId { get; set; }

        [ProtoMember ( 2 )]
        public IUserCommand Command { get; set; }
    }
}
