using ProtoBuf;
using Obtarel.Pmu.Entities.Measurements;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 13 )]
    public class RemoteScreenCodeReceivedCallback : IRemoteScreenCallback
    {
    }
}
