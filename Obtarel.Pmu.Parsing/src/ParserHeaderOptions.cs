/*
 * Option set read by the header and collection parsers. It controls GPS status decoding, fixed
 * 60-frame packets, temperature and waveform reporting, and the device type.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Parsing
{
    [System.CLSCompliant(false)]
    public class ParserHeaderOptions : IParserHeaderOptions
    {
        public virtual bool GpsStatusesAreFlags
        {
            get { return _gpsStatusAreFlags; }
            set { _gpsStatusAreFlags = value; }
        }
        /// <summary>
        /// Defaults to true, so the GPS nibble is used as-is unless this is turned off.
        /// </summary>
        private bool _gpsStatusAreFlags = true;

        public virtual bool PacketIsAlways60FramesLong { get; set; }

        public virtual bool DeviceReportsTemperature { get; set; }

        public virtual bool DeviceSupportsWaveforms { get; set; }

        /// <summary>
        /// When null, the header parser uses its built-in default device type.
        /// </summary>
        public virtual PmuProperties? DeviceTypeOverride { get; set; }
    }
}
