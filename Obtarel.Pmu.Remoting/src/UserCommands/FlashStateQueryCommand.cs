/*
 * Command with id 10 carrying a single flag saying whether an upload can start.
 */
using ProtoBuf;
using Obtarel.Core;
using Obtarel.Pmu.C37_118;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 10 )]
    public class FlashStateQueryCommand : IFlashUserCommand, ICallbackUserCommand
    {
        [ProtoMember( 1 )]
        public bool IsReadyToStartUpload { get; set; }
    }
}
