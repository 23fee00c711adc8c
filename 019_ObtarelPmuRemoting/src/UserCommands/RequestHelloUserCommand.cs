using ProtoBuf;
using Obtarel.Pmu.C37_118.CmdMessages;
using Obtarel.Pmu.Entities.Measurements;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 15 )]
    public class RequestHelloUserCommand : IUserCommand
    {
    }
}
