/*
 * Command with id 17 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 17 )]
    public class RequestMaximumCurrentSpeedUserCommand : IChangeCurrentSpeedUserCommand
    {
    }
}
