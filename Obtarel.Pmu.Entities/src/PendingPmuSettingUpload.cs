/*
 * Holds a set of measurement settings queued for one device, stamped with its creation time.
 * Matches tells whether a MeasurementSetup already carries these settings, ApplyToSetup copies
 * them onto a setup, and Equals compares two queued uploads. The creation time takes part in
 * neither comparison, so queuing the same settings again later gives an equal object.
 */
using System;
using System.ComponentModel;

namespace Obtarel.Pmu.Entities
{
    public class PendingPmuSettingUpload :  IEquatable<PendingPmuSettingUpload>, IHasPmuId
    {
        /// <summary>
        /// Only this class and derived types can set it, so outside code cannot move an upload to
        /// another device.
        /// </summary>
        public int PmuId { get; protected set; }
        public long DateCreated { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public FixedDecimal3 NominalVoltage { get; set; }
        public bool VtEnabled { get; set; }
        public FixedDecimal3 VTPrimary { get; set; }
        public FixedDecimal3 VTSecondary { get; set; }
        public int NativeVoltageRangeId { get; set; }
        public FixedDecimal3 CTPrimary { get; set; }
        public FixedDecimal3 CTSecondary { get; set; }
        public int NativeCurrentRangeId { get; set; }
        public byte GridFreq { get; set; }
        public byte NativeFreqCalcAlgo { get; set; }
        public byte NativeFreqSyncChan { get; set; }
        public bool IsSplitCore { get; set; }
        public byte[] DeviceRewiring { get; set; }

        /// <summary>
        /// Direct calls in source fail to compile because the attribute's error flag is set, but
        /// creation by reflection still works; this constructor leaves every property at its
        /// default, with PmuId and DateCreated both 0.
        /// </summary>
        [Browsable(false)]
        [Obsolete("This ctor is used for serialization only", true)]
        public PendingPmuSettingUpload() {
        }

        public PendingPmuSettingUpload(int pmuId) {
            PmuId = pmuId;
            DateCreated = TimeProvider.UtcNow.Ticks;
        }

        /// <summary>
        /// GridFreq and DateCreated are not compared, so a setup can match an upload whose grid
        /// frequency differs; rewiring arrays are compared through MeasurementSetup.IsRewiringEqual
        /// rather than by reference.
        /// </summary>
        public bool Matches(MeasurementSetup setup) {
            setup.ThrowIfNull("setup");

            return (PmuId == setup.PmuId) &&
                   NominalVoltage.Equals(setup.NominalVoltage) &&
                   VtEnabled == setup.VtEnabled &&
                   VTPrimary.Equals(setup.VTPrimary) &&
                   VTSecondary.Equals(setup.VTSecondary) &&
                   NativeVoltageRangeId.Equals(setup.NativeVoltageRangeId) &&
                   CTPrimary.Equals(setup.CTPrimary) &&
                   CTSecondary.Equals(setup.CTSecondary) &&
                   NativeCurrentRangeId.Equals(setup.NativeCurrentRangeId) &&
                   ConnectionType.Equals(setup.ConnectionType) &&
                   IsSplitCore.Equals(setup.IsSplitCore) &&
                   NativeFreqSyncChan.Equals(setup.NativeFreqSyncChan) &&
                   NativeFreqCalcAlgo.Equals(setup.NativeFreqCalcAlgo) &&
                   MeasurementSetup.IsRewiringEqual(DeviceRewiring, setup.DeviceRewiring);
        }

        /// <summary>
        /// GridFreq and DateCreated are not copied, so the setup keeps its own grid frequency.
        /// </summary>
        public void ApplyToSetup(MeasurementSetup setup) {
            setup.ConnectionType = ConnectionType;
            setup.CTPrimary = CTPrimary;
            setup.CTSecondary = CTSecondary;
            // The current range is picked from the native id: 0 maps to the 10 percent range, and
            // every other id, such as 1 or 2, maps to the 100 percent range.
            setup.CurrentRange = NativeCurrentRangeId == 0 ? CurrentRange.Range_10_perc : CurrentRange.Range_100_perc;
            setup.IsSplitCore = IsSplitCore;
            setup.NativeCurrentRangeId = NativeCurrentRangeId;
            setup.NativeFreqCalcAlgo = NativeFreqCalcAlgo;
            setup.NativeFreqSyncChan = NativeFreqSyncChan;
            setup.NativeVoltageRangeId = NativeVoltageRangeId;
            setup.NominalVoltage = NominalVoltage;
            setup.VtEnabled = VtEnabled;
            setup.VTPrimary = VTPrimary;
            setup.VTSecondary = VTSecondary;
            setup.DeviceRewiring = DeviceRewiring;
        }

        /// <summary>
        /// Unlike Matches, this also compares GridFreq, so two uploads that differ only in grid
        /// frequency are unequal; DateCreated is still ignored.
        /// </summary>
        public bool Equals(PendingPmuSettingUpload other) {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            return PmuId == other.PmuId &&
                   NominalVoltage.Equals(other.NominalVoltage) &&
                   VtEnabled == other.VtEnabled &&
                   VTPrimary.Equals(other.VTPrimary) &&
                   VTSecondary.Equals(other.VTSecondary) &&
                   NativeVoltageRangeId.Equals(other.NativeVoltageRangeId) &&
                   CTPrimary.Equals(other.CTPrimary) &&
                   CTSecondary.Equals(other.CTSecondary) &&
                   NativeCurrentRangeId.Equals(other.NativeCurrentRangeId) &&
                   ConnectionType.Equals(other.ConnectionType) &&
                   IsSplitCore.Equals(other.IsSplitCore) &&
                   GridFreq.Equals(other.GridFreq) &&
                   NativeFreqSyncChan.Equals(other.NativeFreqSyncChan) &&
                   NativeFreqCalcAlgo.Equals(other.NativeFreqCalcAlgo) &&
                   IsSplitCore.Equals(other.IsSplitCore) &&
                   MeasurementSetup.IsRewiringEqual(DeviceRewiring, other.DeviceRewiring);
        }

        public override bool Equals(object obj) {
            return Equals(obj as PendingPmuSettingUpload);
        }

        /// <summary>
        /// Uses only PmuId, nominal voltage, connection type and both range ids, all of which
        /// Equals also compares, so equal uploads always hash alike.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                int hashCode = 7 * 31;
                hashCode = (hashCode * 31) + PmuId;
                hashCode = (hashCode * 31) + (int)NominalVoltage.ToRaw();
                hashCode = (hashCode * 31) + (byte)ConnectionType;
                hashCode = (hashCode * 31) + NativeCurrentRangeId;
                hashCode = (hashCode * 31) + NativeVoltageRangeId;
                return hashCode;
            }
        }
    }
}
