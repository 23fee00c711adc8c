/*
 * Lists the reasons a disconnect can be requested, from user action and shutdown to timeouts, CRC
 * errors and PMU identity conflicts. Unknown comes first, so an unset field of this type defaults
 * to it.
 */
using Obtarel.Connections;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.FlashUpload;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Timers;
using Obtarel.Pmu.Concentrator.BurstRequests;

namespace Obtarel.Pmu.Concentrator.PmuState.Commands
{
    public enum DisconnectRequestReason
    {
        Unknown,
        UserDisconnected,
        ServerShutdown,
        Timeout,
        DuplicatePmuAlreadyConnected,
        AtCommandReceived,
        TooManyCrcErrors,
        PmuChangedWhileConnected,
        InvalidPmuIdDetected
    }
}
