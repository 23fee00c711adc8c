/*
 * Command with id 15 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 15 )]
    public class RequestHelloUserCommand : IUserCommand
    {
    }
}
