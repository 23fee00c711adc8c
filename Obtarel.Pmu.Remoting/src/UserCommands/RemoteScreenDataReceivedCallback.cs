/*
 * Callback with id 14 and no fields; its type is the message.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 14 )]
    public class RemoteScreenDataReceivedCallback : IRemoteScreenCallback
    {
    }

}
