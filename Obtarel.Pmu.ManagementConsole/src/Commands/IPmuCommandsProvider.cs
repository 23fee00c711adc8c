using System.Collections.Generic;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// A provider for context menu commands.
    /// </summary>
    public interface IPmuCommandsProvider
    {
        /// <summary>
        /// Get a collection of commands for a specific device.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        IEnumerable<IPmuCommand> GetCommands(int deviceId);
    }
}
