/*
 * Holds connection and recent-file options as plain get/set properties over private fields whose
 * initializers supply the defaults. It derives from the generic SettingsHelper with itself as the
 * type argument. No property checks, clamps or converts the value it is given, so any value of the
 * declared type is stored as is.
 */
using System.Collections.Generic;
using Obtarel.Connections.Ports;
using Obtarel.Core;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    public class Settings : SettingsHelper<Settings>
    {
        private bool _expertMode;

        public bool ExpertMode
        {
            get { return _expertMode; }
            set { _expertMode = value; }
        }

        /// <summary>
        /// Has no setter, so callers add or remove entries on the returned list itself, and the
        /// reference always stays the one created by the field initializer.
        /// </summary>
        public List<string> RecentFiles
        {
            get { return _recentFiles; }
        }

        public PortType PortType
        {
            get { return _connectionType; }
            set { _connectionType = value; }
        }

        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        public int BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        public byte Latency
        {
            get { return _latency; }
            set { _latency = value; }
        }

        public uint FtdiBufferSize
        {
            get { return _ftdiBufferSize; }
            set { _ftdiBufferSize = value; }
        }

        public uint FtdiReadTimeout
        {
            get { return _ftdiReadTimeout; }
            set { _ftdiReadTimeout = value; }
        }

        public uint FtdiWriteTimeout
        {
            get { return _ftdiWriteTimeout; }
            set { _ftdiWriteTimeout = value; }
        }

        public ushort UdpBroadcastDefaultPort
        {
            get { return _udpBroadcastDefaultPort; }
            set { _udpBroadcastDefaultPort = value; }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so every new instance starts with
        /// these defaults; for example, a fresh instance reports PortType Ftdi and BaudRate 115200.
        /// </summary>
        private List<string> _recentFiles = new List<string>();
        private PortType _connectionType = PortType.Ftdi;
        /// <summary>
        /// Holds a message string rather than a real port name until a caller assigns one.
        /// </summary>
        private string _portName = "No devices found";
        private int _baudRate = 115200;
        /// <summary>
        /// Being a byte, Latency can only hold values from 0 to 255.
        /// </summary>
        private byte _latency = 16;
        private uint _ftdiBufferSize = 16384;
        private uint _ftdiReadTimeout = 1;
        private uint _ftdiWriteTimeout = 1500;
        private ushort _udpBroadcastDefaultPort = 18099;

        /// <summary>
        /// Leaves all defaults to the field initializers.
        /// </summary>
        public Settings()
        {
        }
    }
}
