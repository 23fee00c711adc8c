/*
 * Command with id 21 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 21 )]
    public class ResetSdCardUserCommand : IUserCommand
    {
    }
}
