/*
 * Command with id 5 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 5 )]
    public class DeviceInfoInvalidatedUserCommand : IUserCommand
    {
    }
}
