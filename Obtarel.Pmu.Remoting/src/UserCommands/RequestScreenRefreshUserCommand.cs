/*
 * Command with id 20 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 20 )]
    public class RequestScreenRefreshUserCommand : IRemoteDeviceUserCommand
    {
    }
}
