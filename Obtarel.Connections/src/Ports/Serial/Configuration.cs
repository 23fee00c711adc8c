/*
 * Holds the serializable settings of a serial port, with defaults of COM1, no parity, one stop bit
 * and 115200 baud; every setting is a plain read-write property with no validation.
 */
using System;
using System.IO.Ports;

namespace Obtarel.Connections.Ports.Serial
{
    [Serializable]
    public class Configuration : IConfiguration, IPortConfiguration
    {
        #region Serial Port Impl : PortName

        private string _portName = "COM1";

        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        #endregion

        #region Serial Port Impl : Parity

        private Parity _portParity = Parity.None;
        public Parity Parity
        {
            get { return _portParity; }
            set { _portParity = value; }
        }

        #endregion

        #region Serial Port Impl : StopBits

        private StopBits _portStopBits = StopBits.One;
        public StopBits StopBits
        {
            get { return _portStopBits; }
            set { _portStopBits = value; }
        }

        #endregion

        #region Serial Port Impl : Bauds

        /// <summary>
        /// Exposed through BaudRate, which the remoting and TCP configurations fix at 0.
        /// </summary>
        private int _portBaudRate = 115200;

        public int BaudRate
        {
            get { return _portBaudRate; }
            set { _portBaudRate = value; }
        }

        #endregion

        #region Serial Port Impl : Notifier

        /// <summary>
        /// Backs ForceLazyPortNotifier despite the differing name, and is on by default.
        /// </summary>
        private bool _useLazyPortNotifier = true;

        public bool ForceLazyPortNotifier
        {
            get { return _useLazyPortNotifier; }
            set { _useLazyPortNotifier = value; }
        }

        #endregion
    }
}
