using System;
using System.Linq;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// How one device measured from DateCreated on: wiring, ranges, transformer ratios, nominal
    /// values, native conversion factors and the clamp on each current phase (L4 is the neutral).
    /// </summary>
    public class MeasurementSetup : IClampSetup, IHasPmuId
    {
        protected MeasurementSetup()
        {
        }

        public MeasurementSetup(int pmuId) : this(pmuId, TimeProvider.UtcNow)
        {
        }

        public MeasurementSetup(int pmuId, DateTime dateCreated)
        {
            PmuId = pmuId;
            DateCreated = dateCreated.Ticks;
        }

        public virtual int Id { get; protected set; }
        public virtual int PmuId { get; protected set; }
        public virtual long DateCreated { get; protected set; }
        public virtual ConnectionType ConnectionType { get; set; }
        public virtual CurrentRange CurrentRange { get; set; }
        public virtual byte[] DeviceRewiring { get; set; }
        public virtual ushort ConfigChangeCounter { get; set; }

        public virtual FixedDecimal3 NominalVoltage { get; set; }
        public virtual FixedDecimal3 NominalCurrent { get; set; }
        public virtual bool VtEnabled { get; set; }
        public virtual FixedDecimal3 VTPrimary { get; set; }
        public virtual FixedDecimal3 VTSecondary { get; set; }
        public virtual FixedDecimal3 CTPrimary { get; set; }
        public virtual FixedDecimal3 CTSecondary { get; set; }
        public virtual bool IsSplitCore { get; set; }
        public virtual int NativeCurrentRangeId { get; set; }
        public virtual int NativeVoltageRangeId { get; set; }
        public virtual byte NativeFreqCalcAlgo { get; set; }
        public virtual byte NativeFreqSyncChan { get; set; }
        public virtual double U1NativeFactor { get; set; }
        public virtual double I1NativeFactor { get; set; }

        public virtual Clamp L1Clamp { get; set; }
        public virtual Clamp L2Clamp { get; set; }
        public virtual Clamp L3Clamp { get; set; }
        public virtual Clamp L4Clamp { get; set; }
        public virtual Clamp L1ClampAlt { get; set; }
        public virtual Clamp L2ClampAlt { get; set; }
        public virtual Clamp L3ClampAlt { get; set; }
        public virtual Clamp L4ClampAlt { get; set; }

        /// <summary>
        /// The voltage that per-unit values refer to.
        /// </summary>
        public virtual double ReferenceVoltage => NominalVoltage.ToDoubleMultiplied();

        /// <summary>
        /// Clamps by phase number: 0 is the neutral (L4), 1 to 3 are L1 to L3.
        /// </summary>
        public virtual IIndexable<Clamp> PhaseClamps => new ListIndexable<Clamp>(new[] { L4Clamp, L1Clamp, L2Clamp, L3Clamp });

        /// <summary>
        /// Moves the start of this setup, e.g. to the time of the first packet measured with it.
        /// </summary>
        public virtual void MutateDateCreated(long ticks)
        {
            DateCreated = ticks;
        }

        /// <summary>
        /// Null and empty mean "no rewiring" and are equal; otherwise byte by byte.
        /// </summary>
        public static bool IsRewiringEqual(byte[] a, byte[] b)
        {
            if (a == null || a.Length == 0)
                return b == null || b.Length == 0;
            return b != null && a.SequenceEqual(b);
        }

        public override string ToString() => $"Setup {Id} of Pmu {PmuId} from {new DateTime(DateCreated, DateTimeKind.Utc):yyyy-MM-dd HH:mm:ss}, UNom {NominalVoltage}, {ConnectionType}";
    }
}
