/*
 * Builds the device reset message. GetBytes ignores the port and serializes the fixed
 * DeviceConfigTokens.ResetCommand, which has code 0 and the single token "RESET". The command
 * exposes no options.
 */
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using System.Collections.Generic;
using Obtarel.Pmu.Concentrator.RemoteConfig.Messages;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Commands
{
    public class RebootDeviceConfigCommand : IPortCommand
    {
        public IEnumerable<IPortCommandOption> Options
        {
            get
            {
                yield break;
            }
        }

        public byte[] GetBytes(IPort port)
        {
            var serializer = new DeviceConfigSerializer();
            // The ResetCommand property builds a new instance on each read, so repeated calls
            // never share a token list.
            return serializer.Serialize(DeviceConfigTokens.ResetCommand).ToArray();
        }
    }
}
