using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// Wrapper to be used to provide the command source.
    /// </summary>
    public class PmuCommandsProviderWrapper : IPmuCommandsProvider
    {
        private IPmuCommandsProvider _impl;

        /// <summary>
        /// Override the default implementation of command source.
        /// </summary>
        /// <param name="impl"></param>
        public void SetImplementation(IPmuCommandsProvider impl)
        {
            _impl = impl;
        }

        /// <summary>
        /// Delegate to implementation.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public IEnumerable<IPmuCommand> GetCommands(int deviceId)
        {
            var impl = _impl;
            if (impl == null)
                return Enumerable.Empty<IPmuCommand>();
            return impl.GetCommands(deviceId);
        }
    }
}
