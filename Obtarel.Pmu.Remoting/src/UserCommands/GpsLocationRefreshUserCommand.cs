/*
 * Command with id 11 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 11 )]
    public class GpsLocationRefreshUserCommand : IUserCommand
    {
    }
}
