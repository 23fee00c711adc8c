/*
 * Asks the rack for its LCD contents by sending the fixed ASCII text LCD?, with no options and the
 * port argument ignored.
 */
using System.Collections.Generic;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;

namespace Obtarel.Pmu.Concentrator.Remote.Commands
{
    public class RackLcdRequestCommand : IPortCommand
    {
        public IEnumerable<IPortCommandOption> Options
        {
            get { yield break; }
        }

        public byte[] GetBytes(IPort port)
        {
            return "LCD?".ToAsciiArray();
        }
    }
}
