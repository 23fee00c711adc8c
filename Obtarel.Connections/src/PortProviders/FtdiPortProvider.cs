using System;
using System.Linq;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.Ftdi;

namespace Obtarel.Connections.PortProviders
{
    /// <summary>
    /// Port providers are specific for each of supported port types (FTDI or SerialPort)
    /// Port provider does not provide the port directly because it needs to have access to the port name
    /// in case exception is thrown ("Unable to open port XX") and the port does not exist/is locked etc. 
    /// </summary>
    public class FtdiPortProvider : PollUntilAvailablePortProvider
    {
        /// <summary>
        /// Selects the first FTDI device name, in driver list order, for which this returns true.
        /// </summary>
        private readonly Func<string, bool> _matchPortName;
        private readonly int _baudRate;

        /// <summary>
        /// int.Parse throws here on a missing or non-numeric rate, so a bad setting fails when the
        /// provider is built.
        /// </summary>
        internal FtdiPortProvider(Func<string, bool> nameMatch, string baudRate)
            : base(false) // do not start here, do it from child ctor to fully construct before polling starts
        {
            _matchPortName = nameMatch;
            _baudRate = int.Parse(baudRate);
        }

        /// <summary>
        /// The port is only built here, not opened; a device that is found can still fail later at
        /// Open.
        /// </summary>
        protected override IPort GetAvailablePort()
        {
            try
            {
                var names = Port.GetDeviceNames();
                // GetDeviceNames returns an empty array on failure, so in practice the no-match
                // check below handles that case.
                if (names == null) return null;  // logged inside
                var name = names.Where(_matchPortName).FirstOrDefault();
                if (name == null) return null;

                return new Port(new Configuration()
                {
                    BaudRate = _baudRate,
                    PortName = name
                });
            }
            catch
            {
                return null;
            }
        }
    }
}
