/*
 * FrameGetter supplies the preprocessed frame sequence for one PMU id. Each frame carries a
 * timestamp, a previous timestamp, processing flags and per-quantity values, and scalar quantities
 * expose an actual value plus filtered values.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
    public delegate System.Collections.Generic.IEnumerable<IPreprocessedFrame> FrameGetter(int pmuId);

    public interface IPreprocessedFrame
    {
        /// <summary>
        /// Timestamp in microseconds. 
        /// </summary>
        long Timestamp { get; }
        long PreviousTimestamp { get; }
        /// <summary>
        /// Flags taken from the original PMU frame.
        /// </summary>
        ProcessingFlags Flags { get; }

        /// <summary>
        /// Voltage and current give per-phase vectors and symmetry components; the power values
        /// give per-phase and total figures.
        /// </summary>
        IPreprocessedValues Voltage { get; }
        IPreprocessedValues Current { get; }
        IPreprocessedPowerValues ActivePower { get; }
        IPreprocessedPowerValues ReactivePower { get; }
        IPreprocessedValue<double> MeasuredFrequency { get; }
        IPreprocessedValue<double> BatteryVoltage { get; }
        IPreprocessedValue<double> CpuTemperature { get; }
        IPreprocessedValue<double> FrameDelay { get; }
    }

}
