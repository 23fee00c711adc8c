/*
 * Declares PingMessage, an internal class with no members.
 */
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Pmu.Concentrator.PmuState.Commands;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    internal class PingMessage
    {

    }

}
