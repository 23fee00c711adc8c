/*
 * Specializes the shared handshake state machine for DeviceInfo, passing the timeout and a factory
 * that builds a new DeviceInfoRequestCommand.
 */
using Obtarel.Async;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.StateMachines
{
    internal class DeviceInfoFSM : SimpleHandshakeFSM<DeviceInfo, DeviceInfoRequestCommand>
    {
        public DeviceInfoFSM(int timeoutMs) : base(timeoutMs, () => new DeviceInfoRequestCommand())
        {
        }
    }
}
