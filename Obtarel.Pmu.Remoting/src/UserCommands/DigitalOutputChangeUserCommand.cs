/*
 * Command with id 6 carrying a command counter and the outputs as a string that is not parsed
 * here.
 */
using ProtoBuf;
using Obtarel.Pmu.C37_118;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 6 )]
    public class DigitalOutputChangeUserCommand : IUserCommand
    {
        [ProtoMember(1)]
        public long CmdCounter { get; set; }

        [ProtoMember( 2 )]
        public string Outputs { get; set;}

        public DigitalOutputChangeUserCommand()
        {
        }
    }
}
