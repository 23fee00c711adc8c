/*
 * Command with id 22 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 22 )]
    public class RestoreNormalCurrentSpeedUserCommand : IChangeCurrentSpeedUserCommand
    {
    }
}
