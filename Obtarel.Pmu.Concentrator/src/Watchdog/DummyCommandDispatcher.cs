using System;
using Obtarel.Connections.Commands;

namespace Obtarel.Pmu.Concentrator.Watchdog
{
    /// <summary>
    /// Dispatcher for a device that takes no commands (a C37.118 cell behind a PDC, a link in
    /// spontaneous mode, a data store read offline): commands are dropped and none is reported sent.
    /// </summary>
    public class DummyCommandDispatcher : ICommandDispatcher
    {
        public event Action<ICommandSentNotifier, SentCommandInfo> CommandSent = delegate { };

        public Func<IPortCommand, IPortCommand> Wrapper { get; set; }

        public void SendRequest(IPortCommand command)
        {
        }

        public void Stop()
        {
        }
    }
}
