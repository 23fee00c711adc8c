/*
 * Command with id 7 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc(7)]
    public class DisconnectUserCommand : IUserCommand
    {
    }
}
