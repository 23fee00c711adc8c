/*
 * Holds the tool's user options; its defaults select the FTDI port type and give that port's
 * latency, buffer and timeout values.
 */
using System.Collections.Generic;
using Obtarel.Connections.Ports;
using Obtarel.Core;

namespace Obtarel.FirmwareUpload
{
    public class Settings : SettingsHelper<Settings>
    {
        public bool ExpertMode { get; set; }

        /// <summary>
        /// Get-only and created with the object, so callers change its contents rather than replace
        /// it.
        /// </summary>
        public List<string> RecentFiles { get; } = new List<string>();

        public PortType PortType { get; set; } = PortType.Ftdi;

        public byte Latency { get; set; } = 16;

        public uint FtdiBufferSize { get; set; } = 16384;

        public uint FtdiReadTimeout { get; set; } = 1;

        public uint FtdiWriteTimeout { get; set; } = 1500;
    }
}
