/*
 * Command with id 2 and no fields; the type itself is the whole message.
 */
using ProtoBuf;
using Obtarel.Core;
using Obtarel.Pmu.C37_118;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 2 )]
    public class CancelFlashUploadCommand : IFlashUserCommand, ICallbackUserCommand
    {
    }
}
