/*
 * Configures the generic handshake state machine to send a new ClearTableCommand with the given
 * timeout, using ClearTableResponse as the reply type.
 */
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Async;
using Obtarel.Extensions;
using Obtarel.Threading;

namespace Obtarel.Weld.Communication.StateMachines
{
	internal class ClearTableFSM : SimpleHandshakeFSM<ClearTableResponse, ClearTableCommand>
	{
		public ClearTableFSM(int timeoutMs)
			: base(timeoutMs, () => new ClearTableCommand())
		{
		}
	}
}
