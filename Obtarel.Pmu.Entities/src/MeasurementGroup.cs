/*
 * Describes one device's configuration as MeasurementGroup records, each valid from its
 * DateCreated. Firmware versions are held as 64-bit numbers and device functions as two flag
 * fields, and typed properties convert them on each read and write. GetNormalizedFactor pairs the
 * sixteen nullable correction fields into CorrectionFactor values by quantity and phase.
 * GetSourcePhase reads the Rewiring byte array, and IsDisconnected and GetRewiringRulesFor build
 * on it. HasCorrectionFactorsOrRewiring uses both to tell whether any adjustment applies.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Scale and rotation to apply to one channel; null leaves that part as measured.
    /// </summary>
    public struct CorrectionFactor
    {
        public CorrectionFactor(float? scale, float? rotate)
        {
            Scale = scale;
            Rotate = rotate;
        }

        public float? Scale { get; }
        public float? Rotate { get; }
    }

    /// <summary>
    /// Routes the device's source phase to the stored phase ToPhase.
    /// </summary>
    public struct RewiringRule
    {
        public RewiringRule(byte fromPhase, byte toPhase)
        {
            FromPhase = fromPhase;
            ToPhase = toPhase;
        }

        public byte FromPhase { get; }
        public byte ToPhase { get; }
    }

    /// <summary>
    /// What one device was from DateCreated on: its name, place, firmware, functions and grid
    /// frequency, and the correction of its channels. A channel has a scale and a rotation per
    /// phase (N, 1, 2, 3) of voltage and current. Rewiring holds, for each stored channel (voltage
    /// phases 0-3, then current phases 0-3), the source phase it is read from, or
    /// DisconnectedPhase; a null Rewiring reads every phase from itself.
    /// </summary>
    public partial class MeasurementGroup : IHasPmuId
    {
        /// <summary>
        /// A Rewiring slot holding this value marks the stored channel as read from no source, and
        /// GetSourcePhase turns it into null.
        /// </summary>
        public const byte DisconnectedPhase = 0xFF;

        protected MeasurementGroup()
        {
        }

        /// <summary>
        /// Starts a group with an empty name and description, empty firmware and functions, a 50 Hz
        /// grid and Number 0. Location is left at its default, with no rewiring and no correction
        /// factors.
        /// </summary>
        public MeasurementGroup(int pmuId, DateTime dateCreated)
        {
            PmuId = pmuId;
            DateCreated = dateCreated.Ticks;
            Name = "";
            Description = "";
            Fw = FwVersion.Empty;
            ModemFw = FwVersion.Empty;
            DeviceFunctions = DeviceFunctionsInfo.Empty;
            GridFreq = 50;
        }

        /// <summary>
        /// Takes every value as given. The Fw, ModemFw and DeviceFunctions setters replace null
        /// with their Empty values, and the correction factors stay null.
        /// </summary>
        public MeasurementGroup(string name, string description, long dateCreated, int number, int pmuId, GpsLocation location,
            FwVersion fw, DeviceFunctionsInfo deviceFunctions, ModemFunctions modemFunctions, FwVersion modemFw,
            PmuProperties pmuProperties, byte gridFreq, long alternativeId, string serial, byte[] rewiring)
        {
            Name = name;
            Description = description;
            DateCreated = dateCreated;
            Number = number;
            PmuId = pmuId;
            Location = location;
            Fw = fw;
            DeviceFunctions = deviceFunctions;
            ModemFunctions = modemFunctions;
            ModemFw = modemFw;
            PmuProperties = pmuProperties;
            GridFreq = gridFreq;
            AlternativeId = alternativeId;
            Serial = serial;
            Rewiring = rewiring;
        }

        public virtual int Id { get; protected set; }
        public virtual int PmuId { get; set; }
        public virtual int Number { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual long DateCreated { get; set; }
        public virtual GpsLocation Location { get; set; }
        public virtual PmuProperties PmuProperties { get; set; }
        public virtual byte GridFreq { get; set; }
        public virtual long AlternativeId { get; set; }
        public virtual string Serial { get; set; }
        public virtual ModemFunctions ModemFunctions { get; set; }

        /// <summary>
        /// Only FwVersionData is stored. Each read builds a FwVersion from it, and each write
        /// converts back, with null written as FwVersion.Empty.
        /// </summary>
        public virtual FwVersion Fw
        {
            get { return FwVersion.FromInt64(FwVersionData); }
            set { FwVersionData = FwVersion.ToInt64(value ?? FwVersion.Empty); }
        }

        public virtual FwVersion ModemFw
        {
            get { return FwVersion.FromInt64(ModemFwVersionData); }
            set { ModemFwVersionData = FwVersion.ToInt64(value ?? FwVersion.Empty); }
        }

        public virtual long FwVersionData { get; set; }
        public virtual long ModemFwVersionData { get; set; }

        /// <summary>
        /// Built anew on each read from ActiveFunctions and SupportedFunctions, which hold the
        /// stored state. Writing null stores the flags of DeviceFunctionsInfo.Empty.
        /// </summary>
        public virtual DeviceFunctionsInfo DeviceFunctions
        {
            get { return new DeviceFunctionsInfo(ActiveFunctions, SupportedFunctions); }
            set
            {
                ActiveFunctions = (value ?? DeviceFunctionsInfo.Empty).ActiveFunctions;
                SupportedFunctions = (value ?? DeviceFunctionsInfo.Empty).SupportedFunctions;
            }
        }

        public virtual DeviceFunctions ActiveFunctions { get; set; }
        public virtual DeviceFunctions SupportedFunctions { get; set; }

        public virtual float? UNScale { get; set; }
        public virtual float? UNRotate { get; set; }
        public virtual float? U1Scale { get; set; }
        public virtual float? U1Rotate { get; set; }
        public virtual float? U2Scale { get; set; }
        public virtual float? U2Rotate { get; set; }
        public virtual float? U3Scale { get; set; }
        public virtual float? U3Rotate { get; set; }
        public virtual float? INScale { get; set; }
        public virtual float? INRotate { get; set; }
        public virtual float? I1Scale { get; set; }
        public virtual float? I1Rotate { get; set; }
        public virtual float? I2Scale { get; set; }
        public virtual float? I2Rotate { get; set; }
        public virtual float? I3Scale { get; set; }
        public virtual float? I3Rotate { get; set; }

        public virtual byte[] Rewiring { get; set; }

        public virtual bool HasCorrectionFactorsOrRewiring
        {
            get
            {
                // Any non-null Rewiring counts, even an empty array or one that maps every phase
                // to itself.
                if (Rewiring != null)
                    return true;
                // Checks the neutral and the three phases of both quantities; one scale or
                // rotation that is set is enough.
                for (byte phase = 0; phase <= 3; phase++)
                {
                    var u = GetNormalizedFactor(QuantityType.Voltage, phase);
                    var i = GetNormalizedFactor(QuantityType.Current, phase);
                    if (u.Scale.HasValue || u.Rotate.HasValue || i.Scale.HasValue || i.Rotate.HasValue)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Scale and rotation of one stored channel; phase 0 is the neutral.
        /// </summary>
        public virtual CorrectionFactor GetNormalizedFactor(QuantityType quantity, int phase)
        {
            if (quantity == QuantityType.Voltage)
            {
                switch (phase)
                {
                    case 0: return new CorrectionFactor(UNScale, UNRotate);
                    case 1: return new CorrectionFactor(U1Scale, U1Rotate);
                    case 2: return new CorrectionFactor(U2Scale, U2Rotate);
                    case 3: return new CorrectionFactor(U3Scale, U3Rotate);
                }
            }
            else if (quantity == QuantityType.Current)
            {
                switch (phase)
                {
                    case 0: return new CorrectionFactor(INScale, INRotate);
                    case 1: return new CorrectionFactor(I1Scale, I1Rotate);
                    case 2: return new CorrectionFactor(I2Scale, I2Rotate);
                    case 3: return new CorrectionFactor(I3Scale, I3Rotate);
                }
            }
            // Reached for any quantity other than voltage and current, or any phase outside 0 to
            // 3. Both parts are null, which means no correction.
            return new CorrectionFactor(null, null);
        }

        /// <summary>
        /// The source phase a stored channel is read from, or null when it is disconnected.
        /// </summary>
        public virtual byte? GetSourcePhase(QuantityType quantity, int phase)
        {
            // Voltage phases use Rewiring slots 0 to 3 and current phases use slots 4 to 7; for
            // example, current phase 1 reads slot 5.
            int index = RewiringIndex(quantity, phase);
            // With no rewiring, an unknown quantity or a slot beyond the array, the channel reads
            // its own phase, so a 4-byte array rewires voltage only.
            if (Rewiring == null || index < 0 || index >= Rewiring.Length)
                return (byte)phase;
            var source = Rewiring[index];
            // Any other byte is returned unchanged as the source phase.
            return source == DisconnectedPhase ? (byte?)null : source;
        }

        /// <summary>
        /// True only when the channel's Rewiring slot holds DisconnectedPhase.
        /// </summary>
        public virtual bool IsDisconnected(QuantityType quantity, int phase) => !GetSourcePhase(quantity, phase).HasValue;

        /// <summary>
        /// One rule for each stored phase that reads this source phase; none when nothing reads it.
        /// </summary>
        public virtual IEnumerable<RewiringRule> GetRewiringRulesFor(QuantityType quantity, int sourcePhase)
        {
            // Every stored phase from 0 to 3 is tested, so one source can feed several phases.
            // With voltage Rewiring {0, 1, 1, 3}, source 1 yields the rules 1 to 1 and 1 to 2, and
            // source 2 yields none. Disconnected phases match no source.
            for (byte target = 0; target <= 3; target++)
            {
                if (GetSourcePhase(quantity, target) == sourcePhase)
                    yield return new RewiringRule((byte)sourcePhase, target);
            }
        }

        /// <summary>
        /// Returns -1 for quantities other than voltage and current, which GetSourcePhase treats as
        /// no rewiring.
        /// </summary>
        private static int RewiringIndex(QuantityType quantity, int phase)
        {
            if (quantity == QuantityType.Voltage) return phase;
            if (quantity == QuantityType.Current) return 4 + phase;
            return -1;
        }

        /// <summary>
        /// DateCreated is read as UTC ticks.
        /// </summary>
        public override string ToString() => $"Group {Id} '{Name}' of Pmu {PmuId} from {new DateTime(DateCreated, DateTimeKind.Utc):yyyy-MM-dd HH:mm:ss}";
    }
}
