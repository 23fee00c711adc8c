/*
 * Callback with id 13 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 13 )]
    public class RemoteScreenCodeReceivedCallback : IRemoteScreenCallback
    {
    }
}
