/*
 * Command with id 27 carrying a target config counter and a flag for sending the config
 * automatically.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 27 )]
    public class ChangeCfgCounterUserCommand : IUserCommand
    {
        [ProtoMember(1)]
        public int TargetCfgCounter { get; set; }
        
        [ProtoMember(2)]
        public bool AutoSendConfig { get; set; }
    }
}
