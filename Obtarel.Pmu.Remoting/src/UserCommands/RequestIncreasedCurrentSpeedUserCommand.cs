/*
 * Command with id 16 that carries a frame rate as a single byte; the empty constructor lets
 * protobuf-net and Activator create it.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 16 )]
    public class RequestIncreasedCurrentSpeedUserCommand : IChangeCurrentSpeedUserCommand
    {
        [ProtoMember( 1 )]
        public byte Fps { get; set; }

        public RequestIncreasedCurrentSpeedUserCommand()
        {
        }

        public RequestIncreasedCurrentSpeedUserCommand( byte fps )
        {
           Fps = fps;
        }
    }
}
