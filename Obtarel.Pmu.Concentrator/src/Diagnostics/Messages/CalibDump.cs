/*
 * Holds a parsed calibration dump: raw bytes, PMU id, serial, timestamp and an ADC calibration
 * table. AdcCalib keeps one ChannelCalib per range and phase, with three voltage ranges and two
 * current ranges. Every cell is filled at construction, so code that reads or writes the table
 * never meets a null entry.
 */
using System;

namespace Obtarel.Pmu.Concentrator.Diagnostics.Messages
{
    internal class CalibDump
    {
        public byte[] Raw { get; }
        public ushort PmuId { get; }
        public string Serial { get; }
        public DateTime Timestamp { get; }
        public AdcCalib Calib { get; }

        public CalibDump(byte[] raw, ushort pmuid, string sn, DateTime timestamp, AdcCalib calib)
        {
            Raw = raw;
            PmuId = pmuid;
            Serial = sn;
            Timestamp = timestamp;
            Calib = calib;
        }
    }

    internal class ChannelCalib
    {
        /// <summary>
        /// Offset is an integer and the rest are floats. For voltage channels, the persister writes
        /// out only Offset and Scale.
        /// </summary>
        public short Offset;
        public float Scale;
        public float PhaseOffset;
        public float PhaseSlope;
    }

    internal class AdcCalib
    {
        public const int VOLT_RANGES_NUM = 3;
        public const int CURR_RANGES_NUM = 2;

        public readonly int NumberOfPhases;
        public readonly ChannelCalib[,] Voltage;
        public readonly ChannelCalib[,] Current;
        
        /// <summary>
        /// With 3 phases, this creates 3×3 voltage entries and 2×3 current entries.
        /// </summary>
        public AdcCalib(int phaseNum)
        {
            NumberOfPhases = phaseNum;
            Voltage = new ChannelCalib[VOLT_RANGES_NUM, phaseNum];
            Current = new ChannelCalib[CURR_RANGES_NUM, phaseNum];

            for (int urng = 0; urng < VOLT_RANGES_NUM; urng++) {
                for (int ph = 0; ph < NumberOfPhases; ph++)
                {
                    Voltage[urng, ph] = new ChannelCalib();
                }
            }

            for (int irng = 0; irng < CURR_RANGES_NUM; irng++) {
                for (int ph = 0; ph < NumberOfPhases; ph++)
                {
                    Current[irng, ph] = new ChannelCalib();
                }
            }
        }
    }
}
