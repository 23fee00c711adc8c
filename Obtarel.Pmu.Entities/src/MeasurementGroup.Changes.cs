/*
 * Each Change method builds a successor group instead of editing this one. Next copies every setup
 * value and all sixteen correction factors into a new group numbered one higher and dated now,
 * then applies the single change passed to it. The original group is left untouched, except that
 * both groups refer to the same Rewiring array, so editing its bytes in place affects both.
 */
namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A change of a device's setup starts a new group, so the old one stays as history: each
    /// Change method returns a copy numbered one higher, created now, with the one value changed.
    /// </summary>
    public partial class MeasurementGroup
    {
        public virtual MeasurementGroup ChangeName(string name) => Next(g => g.Name = name);
        public virtual MeasurementGroup ChangeLocation(GpsLocation location) => Next(g => g.Location = location);
        /// <summary>
        /// The int is cast to a byte, so in an unchecked context a value above 255 wraps: 300
        /// becomes 44.
        /// </summary>
        public virtual MeasurementGroup ChangeGrid(int gridFrequency) => Next(g => g.GridFreq = (byte)gridFrequency);
        /// <summary>
        /// A null version is stored as FwVersion.Empty, and ChangeModemFwVersion does the same.
        /// </summary>
        public virtual MeasurementGroup ChangeFwVersion(IFwVersion fw) => Next(g => g.FwVersionData = FwVersion.ToInt64(fw ?? FwVersion.Empty));
        public virtual MeasurementGroup ChangeModemFwVersion(IFwVersion fw) => Next(g => g.ModemFwVersionData = FwVersion.ToInt64(fw ?? FwVersion.Empty));
        public virtual MeasurementGroup ChangeFunctions(DeviceFunctionsInfo functions) => Next(g => g.DeviceFunctions = functions);
        public virtual MeasurementGroup ChangeModemFunctions(ModemFunctions functions) => Next(g => g.ModemFunctions = functions);
        public virtual MeasurementGroup ChangeProperties(PmuProperties properties) => Next(g => g.PmuProperties = properties);
        public virtual MeasurementGroup ChangeAltId(long alternativeId) => Next(g => g.AlternativeId = alternativeId);

        private MeasurementGroup Next(System.Action<MeasurementGroup> change)
        {
            // This constructor does not set Id, so the new group's Id stays 0.
            var next = new MeasurementGroup(Name, Description, TimeProvider.UtcNow.Ticks, Number + 1, PmuId, Location, Fw,
                DeviceFunctions, ModemFunctions, ModemFw, PmuProperties, GridFreq, AlternativeId, Serial, Rewiring)
            {
                UNScale = UNScale, UNRotate = UNRotate, U1Scale = U1Scale, U1Rotate = U1Rotate,
                U2Scale = U2Scale, U2Rotate = U2Rotate, U3Scale = U3Scale, U3Rotate = U3Rotate,
                INScale = INScale, INRotate = INRotate, I1Scale = I1Scale, I1Rotate = I1Rotate,
                I2Scale = I2Scale, I2Rotate = I2Rotate, I3Scale = I3Scale, I3Rotate = I3Rotate,
            };
            // The change runs after the copy, so it overrides the value just copied from this
            // group.
            change(next);
            return next;
        }
    }
}
