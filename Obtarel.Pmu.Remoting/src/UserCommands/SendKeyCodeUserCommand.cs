/*
 * Command with id 23 naming a key as a string; the empty constructor lets protobuf-net and
 * Activator create it.
 */
using ProtoBuf;
using Obtarel.Core;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 23 )]
    public class SendKeyCodeUserCommand : IRemoteDeviceUserCommand
    {
        [ProtoMember( 1 )]
        public string KeyName { get; set; }

        public SendKeyCodeUserCommand()
        {
        }

        public SendKeyCodeUserCommand( string key )
        {
            KeyName = key;
        }
    }
}
