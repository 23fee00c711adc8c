using ProtoBuf;
using Obtarel.Pmu.C37_118.Functions.PlayMeas;
using Obtarel.Pmu.Entities.Measurements;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 20 )]
    public class RequestScreenRefreshUserCommand : IRemoteDeviceUserCommand
    {
    }
}
