/*
 * Command with id 9 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 9 )]
    public class EventTriggerTableChangedUserCommand : IUserCommand
    {
    }
}
