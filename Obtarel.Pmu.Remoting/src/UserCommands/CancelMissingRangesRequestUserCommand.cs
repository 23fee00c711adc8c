/*
 * Command with id 3 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 3 )]
    public class CancelMissingRangesRequestUserCommand : IPacketTrackingUserCommand
    {
    }
}
