/*
 * Command with id 19 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 19 )]
    public class RequestScreenCodeUserCommand : IRemoteDeviceUserCommand
    {
    }
}
