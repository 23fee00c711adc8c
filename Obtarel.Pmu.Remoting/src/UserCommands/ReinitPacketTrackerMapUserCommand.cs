/*
 * Command with id 12 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 12 )]
    public class ReinitPacketTrackerMapUserCommand : IUserCommand
    {
    }
}
