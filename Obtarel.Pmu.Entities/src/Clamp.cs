/*
 * Holds one current clamp's name, type, calibration state and range, plus its calibration as
 * separate settable properties. The six amplitude coefficients, six phase coefficients and two
 * option words can also be read as arrays. The public constructor sets the identity fields, and
 * the protected one leaves every property at its default.
 */
namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A current clamp with its calibration: amplitude and phase polynomial coefficients, option
    /// words, the current range it was calibrated in and the CPU temperature at calibration.
    /// </summary>
    public class Clamp
    {
        /// <summary>
        /// Leaves Id at 0, Name null and every coefficient at 0; only this class and derived types
        /// can call it.
        /// </summary>
        protected Clamp()
        {
        }

        /// <summary>
        /// Coefficients, option words and CalibrationCpuTemperature stay 0 until assigned.
        /// </summary>
        public Clamp(ClampType type, string name, bool isCalibrated, CurrentRange currentRange = CurrentRange.Range_100_perc)
        {
            Type = type;
            Name = name;
            IsCalibrated = isCalibrated;
            CurrentRange = currentRange;
        }

        public virtual int Id { get; protected set; }
        public virtual string Name { get; set; }
        public virtual ClampType Type { get; set; }
        public virtual bool IsCalibrated { get; set; }
        public virtual CurrentRange CurrentRange { get; set; }
        public virtual float CalibrationCpuTemperature { get; set; }

        public virtual double AmplitudeCoeff0 { get; set; }
        public virtual double AmplitudeCoeff1 { get; set; }
        public virtual double AmplitudeCoeff2 { get; set; }
        public virtual double AmplitudeCoeff3 { get; set; }
        public virtual double AmplitudeCoeff4 { get; set; }
        public virtual double AmplitudeCoeff5 { get; set; }
        public virtual double PhaseCoeff0 { get; set; }
        public virtual double PhaseCoeff1 { get; set; }
        public virtual double PhaseCoeff2 { get; set; }
        public virtual double PhaseCoeff3 { get; set; }
        public virtual double PhaseCoeff4 { get; set; }
        public virtual double PhaseCoeff5 { get; set; }
        public virtual long Options0 { get; set; }
        public virtual long Options1 { get; set; }

        /// <summary>
        /// Builds a new array on each call, Coeff0 at index 0 through Coeff5 at index 5, so writing
        /// into it leaves the clamp unchanged.
        /// </summary>
        public virtual double[] GetAmpCoefficients() => new[] { AmplitudeCoeff0, AmplitudeCoeff1, AmplitudeCoeff2, AmplitudeCoeff3, AmplitudeCoeff4, AmplitudeCoeff5 };

        public virtual double[] GetPhaseCoefficients() => new[] { PhaseCoeff0, PhaseCoeff1, PhaseCoeff2, PhaseCoeff3, PhaseCoeff4, PhaseCoeff5 };

        /// <summary>
        /// Options0 at index 0 and Options1 at index 1, also in a fresh array each call.
        /// </summary>
        public virtual long[] GetOptions() => new[] { Options0, Options1 };

        public override string ToString() => $"Clamp {Id} '{Name}' ({Type}, {CurrentRange}, calibrated: {IsCalibrated})";
    }
}
