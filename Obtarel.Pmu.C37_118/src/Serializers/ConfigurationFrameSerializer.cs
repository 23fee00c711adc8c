/*
 * Reads and writes a configuration frame body as big-endian bytes by running two ordered lists of
 * steps. The frame-level list handles the timebase, the PMU count, the cells and the data rate.
 * The per-cell list handles the name, id, format flags, channel counts, channel names, scalings,
 * nominal frequency and change counter. Parsing gives each step a view of the input shifted to a
 * running offset, and adds the bytes that step reports as consumed. A context object carries the
 * PMU count forward to the cells step. Writing appends to one shared List<byte> in the same order,
 * and a consistency check on the data rate runs after parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.C37_118.Serializers
{
    /// <summary>
    /// Subclasses can override the virtual scaling, string and mapping members, or edit the step
    /// lists, to change the layout.
    /// </summary>
    public class ConfigurationFrameSerializer : IFrameBodySerializer<ConfigurationFrame>
    {
        /// <summary>
        /// Used by CheckConsistency to report why a frame was rejected.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigurationFrameSerializer));
        /// <summary>
        /// A cell step reads from an input view that starts at its own field and returns the
        /// updated cell. NextOffset is the number of bytes it consumed.
        /// </summary>
        protected delegate ParserResultLite<ConfigurationFrameCell> CellDeserializationStep(IIndexable<byte> input, ConfigurationFrameCell cfgCell);
        public delegate void CellSerializationStep(List<byte> output, ConfigurationFrameCell cfgCell);

        /// <summary>
        /// Frame-level steps also get the shared context, so a step can pass values such as the
        /// cell count to a later step.
        /// </summary>
        protected delegate ParserResultLite<ConfigurationFrame> DeserializationStep(IIndexable<byte> input, ConfigurationFrame cfgFrame, ConfigurationFrameDeserializationContext ctx);
        public delegate void SerializationStep(List<byte> output, ConfigurationFrame cfgFrame);

        /// <summary>
        /// Each list runs in order, and that order is the byte order on the wire. The lists are
        /// mutable, so subclasses can insert or replace steps, but the serializer and deserializer
        /// lists must stay aligned.
        /// </summary>
        protected readonly List<SerializationStep> SerializationSteps;
        protected readonly List<CellSerializationStep> CellSerializationSteps;

        protected readonly List<DeserializationStep> DeserializationSteps;
        protected readonly List<CellDeserializationStep> CellDeserializationSteps;
        protected readonly SerializationOptions Options;

        /// <summary>
        /// The top byte of each 32-bit analog scaling word selects the analog channel type. With
        /// the default mask, a top byte of 0x00, 0x01 or 0x02 maps to point-on-wave, RMS or peak.
        /// </summary>
        private readonly List<FMap<AnalogChannelType>> _analogTypeMappings = new List<FMap<AnalogChannelType>>(){
            FMap.Create(0x00_00_00_00, AnalogChannelType.SinglePointOnWave),
            FMap.Create(0x01_00_00_00, AnalogChannelType.Rms),
            FMap.Create(0x02_00_00_00, AnalogChannelType.Peak)
        };

        /// <summary>
        /// Created fresh for each DeserializeFrameBody call. It holds values that are read early
        /// but consumed by a later step.
        /// </summary>
        protected class ConfigurationFrameDeserializationContext
        {
            public int CellsCount { get; set; }
        }

        /// <summary>
        /// A null options argument gets a default SerializationOptions, so ParsePhasorComponent can
        /// read Options.PhasorComponentMapping without a null check.
        /// </summary>
        public ConfigurationFrameSerializer(SerializationOptions options = null)
        {
            Options = options ?? new SerializationOptions();

            // The cell steps do not appear here because AppendCells runs them once per cell,
            // between the PMU count and the data rate.
            SerializationSteps = new List<SerializationStep>() {
                    AppendTimebase,
                    AppendNumberOfPmus,
                    AppendCells,
                    AppendDataRate,
                };
            CellSerializationSteps = new List<CellSerializationStep>() {
                AppendCellName,
                AppendCellId,
                AppendCellFormat,
                AppendChannelLengths,
                AppendChannelNames,
                AppendChannelScalings,
                AppendNominalFreq,
                AppendConfigChangeCount,
            };

            // ParseNumberOfPmus must run before ParseCells because it sets ctx.CellsCount, which
            // ParseCells uses as its loop bound.
            DeserializationSteps = new List<DeserializationStep>() {
                    ParseTimebase,
                    ParseNumberOfPmus,
                    ParseCells,
                    ParseDataRate
                };
            // ParseChannelLengths must come before the names and scalings steps, because it
            // creates the channel objects they fill. Names must also precede scalings, because
            // ParsePhasorScalings infers each phasor's component from its name.
            CellDeserializationSteps = new List<CellDeserializationStep>() {
                ParseCellName,
                ParseCellId,
                ParseCellFormat,
                ParseChannelLengths,
                ParseChannelNames,
                ParseChannelScalings,
                ParseNominalFreq,
                ParseConfigChangeCount
            };
        }
        /// <summary>
        /// Appends only the body fields. Each step adds its bytes to the end of data, so the
        /// caller's existing content stays in front.
        /// </summary>
        public void SerializeFrameBody(List<byte> data, ConfigurationFrame instance, FrameSerializerContext ctx)
        {
            foreach (var s in SerializationSteps)
            {
                s(data, instance);
            }
        }

        /// <summary>
        /// The frame starts from the header values in ctx. Each step sees data shifted by the bytes
        /// consumed so far: for example, timebase takes 4 and the PMU count takes 2, so the cells
        /// step starts at offset 6. A failed step result is converted and returned at once. The
        /// exceptions thrown by ParseChannelLengths propagate instead of becoming a failed result.
        /// </summary>
        public ParserResultLite<ConfigurationFrame> DeserializeFrameBody(IIndexable<byte> data, FrameSerializerContext ctx)
        {
            ConfigurationFrame cfgFrame = new ConfigurationFrame(ctx.FrameType, ctx.PmuId, ctx.Timestamp);
            ConfigurationFrameDeserializationContext deserCtx = new ConfigurationFrameDeserializationContext();

            int idx = 0;
            foreach (var s in DeserializationSteps)
            {
                var x = data.Offset(idx);
                var res = s(x, cfgFrame, deserCtx);
                if (!res.IsSuccess)
                { 
                    return ParserResultLite<ConfigurationFrame>.FromOther(res);
                }
                // NextOffset is relative to the step's own view, so adding it gives the absolute
                // offset for the next step.
                idx += res.NextOffset;
                cfgFrame = res.Value;
            }

            // The check runs only after every step, because the data rate is the last field on the
            // wire.
            if (!CheckConsistency(cfgFrame))
            {
                // The returned value holds the total body length, idx, on success.
                return new ParserResultLite<ConfigurationFrame>(ParserResultType.FailedUserValidation);
            }
            return ParserResultLite.Success(cfgFrame, idx);
        }

        /// <summary>
        /// A data rate of 0 is rejected. For a positive rate, each cell's nominal frequency must be
        /// a multiple or divisor of the rate. With 50 Hz, rate 25 passes (50 % 25 == 0) and rate 30
        /// fails (50 % 30 == 20). Rate 100 passes (100 % 50 == 0) and rate 120 fails (120 % 50 ==
        /// 20). Rates below zero skip the per-cell check and return true.
        /// </summary>
        private bool CheckConsistency(ConfigurationFrame cfg)
        {
            if (cfg.DataRate == 0)
            {
                Log.Error("Config frame data rate 0");
                return false;
            }

            if (cfg.DataRate > 0)
            {
                foreach (var c in cfg.ConfigurationCells)
                {
                    // Any nominal frequency other than Hz50 counts as 60 Hz here.
                    int fs = (c.NominalFrequency == GridFrequency.Hz50) ? 50 : 60;
                    if (fs != cfg.DataRate)
                    {
                        if (fs > cfg.DataRate)
                        {
                            if (fs % cfg.DataRate != 0)
                            {
                                Log.Error($"Config frame data rate is {cfg.DataRate}, but grid freq is {fs}Hz");
                                return false;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (cfg.DataRate % fs != 0)
                            {
                                Log.Error($"Config frame data rate is {cfg.DataRate}, but grid freq is {fs}Hz");
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only configuration frames 1 and 2 of the 2005 protocol version are accepted.
        /// </summary>
        public virtual bool CanSerialize(VersionedFrameType type)
        {
            return (type.Type == FrameType.CfgFrame1_SupportedData || type.Type == FrameType.CfgFrame2_TransmittedData) && type.Version == ProtocolVersion.V1_2005;
        }

        /// <summary>
        /// The timebase is the first 4 bytes of the body, read as unsigned.
        /// </summary>
        protected ParserResultLite<ConfigurationFrame> ParseTimebase(IIndexable<byte> input, ConfigurationFrame cfgFrame, ConfigurationFrameDeserializationContext ctx)
        {
            cfgFrame.Timebase = BigEndian.ToUInt32(input, 0);
            return ParserResultLite.Success(cfgFrame, 4);
        }

        /// <summary>
        /// The count goes into the context rather than the frame. The frame's cell list is filled
        /// later by ParseCells.
        /// </summary>
        protected ParserResultLite<ConfigurationFrame> ParseNumberOfPmus(IIndexable<byte> input, ConfigurationFrame cfgFrame, ConfigurationFrameDeserializationContext ctx)
        {
            ctx.CellsCount = BigEndian.ToUInt16(input, 0);
            return ParserResultLite.Success(cfgFrame, 2);
        }

        protected ParserResultLite<ConfigurationFrame> ParseDataRate(IIndexable<byte> input, ConfigurationFrame cfgFrame, ConfigurationFrameDeserializationContext ctx)
        {
            // The rate is read as a signed 16-bit value, and AppendDataRate writes it back as
            // short.
            cfgFrame.DataRate = BigEndian.ToInt16(input, 0);
            return ParserResultLite.Success(cfgFrame, 2);
        }

        /// <summary>
        /// idx accumulates across all cells, so each cell starts where the previous one ended. Cell
        /// length varies with its channel counts. A count of zero adds no cells and reports 0 bytes
        /// consumed.
        /// </summary>
        protected ParserResultLite<ConfigurationFrame> ParseCells(IIndexable<byte> data, ConfigurationFrame cfgFrame, ConfigurationFrameDeserializationContext ctx)
        {
            int idx = 0;
            for (int cellsCount = 0; cellsCount < ctx.CellsCount; cellsCount++)
            {
                ConfigurationFrameCell cell = new ConfigurationFrameCell();
                foreach (var s in CellDeserializationSteps)
                {
                    var x = data.Offset(idx);
                    var res = s(x, cell);
                    if (!res.IsSuccess)
                    {
                        return ParserResultLite<ConfigurationFrame>.FromOther(res);
                    }
                    idx += res.NextOffset;
                    cell = res.Value;
                }
                cfgFrame.ConfigurationCells.Add(cell);
            }
            return ParserResultLite.Success(cfgFrame, idx);
        }

        /// <summary>
        /// The station name takes a fixed-width field of the size ParseString reports, 16 bytes by
        /// default.
        /// </summary>
        protected ParserResultLite<ConfigurationFrameCell> ParseCellName(IIndexable<byte> data, ConfigurationFrameCell cfgCell)
        {
            var name = ParseString(data);
            cfgCell.StationName = name.Value;
            return ParserResultLite<ConfigurationFrameCell>.Success(cfgCell, name.NextOffset);
        }

        protected ParserResultLite<ConfigurationFrameCell> ParseCellId(IIndexable<byte> data, ConfigurationFrameCell cfgCell)
        {
            cfgCell.SourceId = BigEndian.ToUInt16(data, 0);
            return ParserResultLite<ConfigurationFrameCell>.Success(cfgCell, 2);
        }

        /// <summary>
        /// Only the low four bits are used: bit 3 means float frequency, bit 2 float analogs, bit 1
        /// float phasors and bit 0 polar coordinates. For example, 0x000A gives float frequency,
        /// float phasors, int16 analogs and rectangular phasors. GetPhasorFormatFlags writes the
        /// same bits.
        /// </summary>
        protected ParserResultLite<ConfigurationFrameCell> ParseCellFormat(IIndexable<byte> data, ConfigurationFrameCell cfgCell)
        {
            ushort format = BigEndian.ToUInt16(data, 0);
            cfgCell.FreqDataFormat = ((format & 0x8) == 0x8) ? ValueDataFormat.Float32 : ValueDataFormat.Int16;
            cfgCell.AnalogsDataFormat = ((format & 0x4) == 0x4) ? ValueDataFormat.Float32 : ValueDataFormat.Int16;
            cfgCell.PhasorDataFormat = ((format & 0x2) == 0x2) ? ValueDataFormat.Float32 : ValueDataFormat.Int16;
            cfgCell.PhasorCoordinatesFormat = ((format & 0x1) == 0x1) ? CoordinateFormat.Polar : CoordinateFormat.Rectangular;
            return ParserResultLite<ConfigurationFrameCell>.Success(cfgCell, 2);
        }

        /// <summary>
        /// Reads three consecutive uint16 counts, for phasors, analogs and digitals, and consumes 6
        /// bytes. A count above 256 throws instead of returning a failed result. The loops append
        /// empty channel objects that the later name and scaling steps fill in place.
        /// </summary>
        protected ParserResultLite<ConfigurationFrameCell> ParseChannelLengths(IIndexable<byte> data, ConfigurationFrameCell cfgCell)
        {
            int idx = 0;

            ushort phasorCount = BigEndian.ToUInt16(data, idx);
            idx += 2;

            if (phasorCount > 256)
            {
                throw new ArgumentOutOfRangeException($"Invalid phasors count: {phasorCount}");
            }

            for (int i = 0; i < phasorCount; i++)
            {
                cfgCell.PhasorChannels.Add(new PhasorChannelInfo());
            }

            ushort analogCount = BigEndian.ToUInt16(data, idx);
            idx += 2;
            
            if (analogCount > 256)
            {
                throw new ArgumentOutOfRangeException($"Invalid analogs count: {analogCount}");
            }

            for (int i = 0; i < analogCount; i++)
            {
                cfgCell.AnalogChannels.Add(new AnalogChannelInfo());
            }

            ushort digitalCount = BigEndian.ToUInt16(data, idx);
            idx += 2;
           
            if (digitalCount > 256)
            {
                throw new ArgumentOutOfRangeException($"Invalid digitals count: {digitalCount}");
            }

            for (int i = 0; i < digitalCount; i++)
            {
                cfgCell.DigitalChannels.Add(new DigitalChannelInfo());
            }

            return ParserResultLite<ConfigurationFrameCell>.Success(cfgCell, idx);
        }

        /// <summary>
        /// Reads one name per phasor, then one per analog, then 16 names per digital channel,
        /// sharing one running offset. With 2 phasors, 1 analog and 1 digital at 16 bytes each,
        /// that is (2 + 1 + 16) * 16 = 304 bytes.
        /// </summary>
        protected ParserResultLite<ConfigurationFrameCell> ParseChannelNames(IIndexable<byte> data, ConfigurationFrameCell cfgCell)
        {
            int x = 0;
            ParseListOfChannelNames(data, cfgCell.PhasorChannels, ref x);
            ParseListOfChannelNames(data, cfgCell.AnalogChannels, ref x);
            ParseListOfDigitalChannelNames(data, cfgCell.DigitalChannels, ref x);
            return ParserResultLite.Success(cfgCell, x);
        }

        /// <summary>
        /// The list readers advance by the NextOffset this returns, so an override with another
        /// width shifts every later field. AppendString must use the same width to round-trip.
        /// </summary>
        protected virtual ParserResultLite<string> ParseString(IIndexable<byte> data)
        {
            return ParserResultLite.Success(FixedStringSerializer.Deserialize(data, 16), 16);
        }

        /// <summary>
        /// Writes ChannelNames[0] through [15] by index, so each DigitalChannelInfo must already
        /// hold at least 16 slots.
        /// </summary>
        protected void ParseListOfDigitalChannelNames(IIndexable<byte> data, IList<DigitalChannelInfo> list, ref int idx)
        {
            foreach (var ch in list)
            {
                for (int i = 0; i < 16; i++)
                {
                    var res = ParseString(data.Offset(idx));
                    ch.ChannelNames[i] = res.Value;
                    idx += res.NextOffset;
                }
            }
        }

        protected void ParseListOfChannelNames(IIndexable<byte> data, IEnumerable<ChannelInfo> channels, ref int idx)
        {
            foreach (var phCh in channels)
            {
                var res = ParseString(data.Offset(idx));
                phCh.Name = res.Value;
                idx += res.NextOffset;
            }
        }


        /// <summary>
        /// The scaling words come in this order: 4 bytes per phasor, then 4 per analog, then 4 per
        /// digital channel (two uint16 values each).
        /// </summary>
        protected ParserResultLite<ConfigurationFrameCell> ParseChannelScalings(IIndexable<byte> data, ConfigurationFrameCell cfgCell)
        {
            int idx = 0;
            ParsePhasorScalings(data, cfgCell, ref idx);
            ParseAnalogScalings(data, cfgCell, ref idx);
            ParseDigitalScalings(data, cfgCell, ref idx);
            return ParserResultLite<ConfigurationFrameCell>.Success(cfgCell, idx);
        }

        /// <summary>
        /// Bit 0 set means 50 Hz and clear means 60 Hz. Other bits are ignored, matching what
        /// AppendNominalFreq writes.
        /// </summary>
        protected ParserResultLite<ConfigurationFrameCell> ParseNominalFreq(IIndexable<byte> data, ConfigurationFrameCell cfgCell)
        {
            ushort val = BigEndian.ToUInt16(data, 0);
            cfgCell.NominalFrequency = ((val & 0x1) == 0x1) ? GridFrequency.Hz50 : GridFrequency.Hz60;
            return ParserResultLite<ConfigurationFrameCell>.Success(cfgCell, 2);
        }

        protected ParserResultLite<ConfigurationFrameCell> ParseConfigChangeCount(IIndexable<byte> data, ConfigurationFrameCell cfgCell)
        {
            cfgCell.ConfigurationChangeCounter = BigEndian.ToUInt16(data, 0);
            return ParserResultLite<ConfigurationFrameCell>.Success(cfgCell, 2);
        }

        /// <summary>
        /// These three members define how the 32-bit analog word splits. By default the top 8 bits
        /// give the type and the low 24 bits give the scaling, and overriding them changes both
        /// parsing and AppendAnalogScaling.
        /// </summary>
        protected virtual List<FMap<AnalogChannelType>> AnalogTypeMappings => _analogTypeMappings;
        protected virtual uint AnalogTypeMappingsFlagsMask => 0xFF_00_00_00;
        protected virtual uint AnalogTypeMappingsScalingMask => 0x00_FF_FF_FF;

        /// <summary>
        /// The type comes from the masked top byte. The scaling comes from the low 24 bits through
        /// Int24, but only when analogs are int16; float analogs keep a factor of 1. For example,
        /// the word 0x01_00_00_0A gives type Rms and scaling 10.
        /// </summary>
        protected virtual void ParseAnalogScalings(IIndexable<byte> data, ConfigurationFrameCell cfgCell, ref int idx)
        {
            foreach (var ch in cfgCell.AnalogChannels)
            {
                var analogUnit = BigEndian.ToUInt32(data, idx);
                idx += 4;
                uint maskedType = analogUnit & AnalogTypeMappingsFlagsMask;
                decimal scaling = decimal.One;
                if (cfgCell.AnalogsDataFormat != ValueDataFormat.Float32)
                {
                    scaling = ((Int24)(analogUnit & AnalogTypeMappingsScalingMask));
                }
                ch.Type = FlagsMapper.MapSingleExact(maskedType, AnalogTypeMappings);
                ch.ScalingFactor = scaling;
            }
        }

        /// <summary>
        /// A set bit 0x01_00_00_00 marks a current, otherwise the phasor is a voltage. For int16
        /// phasors the low 24 bits divided by 100000 give the factor: 0x0186A0 = 100000 gives 1.0.
        /// Float phasors get 1. The component comes from the options map by phasor index, or else
        /// from the name parsed earlier.
        /// </summary>
        protected virtual void ParsePhasorScalings(IIndexable<byte> data, ConfigurationFrameCell cfgCell, ref int idx)
        {
            for (int i = 0; i < cfgCell.PhasorChannels.Count; i++)
            {
                var phCh = cfgCell.PhasorChannels[i];

                var mask = BigEndian.ToUInt32(data, idx);
                idx += 4;

                bool isCurrent = ((mask & 0x01_00_00_00) == 0x01_00_00_00);
                phCh.Quantity = isCurrent ? PhasorQuantityType.Current : PhasorQuantityType.Voltage;
                phCh.Component = ParsePhasorComponent(i, phCh.Name);
                if (cfgCell.PhasorDataFormat == ValueDataFormat.Int16)
                {
                    if (phCh.Quantity == PhasorQuantityType.Current)
                    {
                        mask &= 0x00_FF_FF_FF;
                    }
                    else
                    {
                        mask &= 0x00_FF_FF_FF;
                    }

                    var fm = (decimal)mask;
                    fm /= 100_000m;
                    phCh.ScalingFactor = fm;
                }
                else
                {
                    phCh.ScalingFactor = decimal.One;
                }
            }
        }

        /// <summary>
        /// Builds a short label: "V" for voltage, otherwise "I", then a phase or sequence suffix.
        /// For example, Current with PhaseB gives "I2". Components without a case, such as Unknown,
        /// leave just the letter.
        /// </summary>
        public static string GetPhasorChannelName(PhasorQuantityType q, PhasorComponentType component)
        {
            string str = q == PhasorQuantityType.Voltage ? "V" : "I";
            switch (component)
            {
                case PhasorComponentType.PhaseA: str += "1"; break;
                case PhasorComponentType.PhaseB: str += "2"; break;
                case PhasorComponentType.PhaseC: str += "3"; break;
                case PhasorComponentType.PhaseNeutral: str += "n"; break;
                case PhasorComponentType.PositiveSequence: str += "sym+"; break;
                case PhasorComponentType.NegativeSequence: str += "sym-"; break;
                case PhasorComponentType.ZeroSequence: str += "sym0"; break;
                default: break;
            }
            return str;
        }

        /// <summary>
        /// An explicit mapping for this phasor index in Options wins over any name-based guess.
        /// </summary>
        private PhasorComponentType ParsePhasorComponent(int idx, string channelName)
        {
            if (Options.PhasorComponentMapping.TryGetValue(idx, out var component))
            {
                return component;
            }
            channelName = channelName.Trim();
            if (channelName.IsNullOrEmpty())
            {
                return PhasorComponentType.Unknown;
            }

            // A digit 1, 2 or 3 chosen by the predicate search maps to phases A, B or C. Other
            // digits fall through, so "Vsym0" reaches the last-character switch and becomes
            // ZeroSequence.
            int digitIdx = channelName.LastIndexOf(c => char.IsDigit(c));
            if(digitIdx >= 0)
            {
                switch (channelName[digitIdx] - '0')
                {
                    case 1: return PhasorComponentType.PhaseA;
                    case 2: return PhasorComponentType.PhaseB;
                    case 3: return PhasorComponentType.PhaseC;
                }
            }
            // Neutral is matched only on the exact trimmed names "Vn" and "In".
            if (channelName == "Vn" || channelName == "In")
            {
                return PhasorComponentType.PhaseNeutral;
            }

            // The trailing character picks the sequence: "V+" is positive, "V-" negative, and a
            // final '0' zero sequence.
            switch (channelName[channelName.Length - 1])
            {
                case '+': return PhasorComponentType.PositiveSequence;
                case '-': return PhasorComponentType.NegativeSequence;
                case '0': return PhasorComponentType.ZeroSequence;
                default: return PhasorComponentType.Unknown;
            }
        }

        /// <summary>
        /// Each digital channel has two uint16 words: the default bit states, then the mask of used
        /// bits.
        /// </summary>
        protected virtual void ParseDigitalScalings(IIndexable<byte> data, ConfigurationFrameCell cfgCell, ref int idx)
        {
            foreach (var ch in cfgCell.DigitalChannels)
            {
                ch.DefaultBitState = BigEndian.ToUInt16(data, idx);
                idx += 2;
                ch.UsedChannelBits = BigEndian.ToUInt16(data, idx);
                idx += 2;
            }
        }

        /// <summary>
        /// The number of cells written comes from the same list as AppendNumberOfPmus, so the count
        /// and the cells written stay in agreement.
        /// </summary>
        protected void AppendCells(List<byte> data, ConfigurationFrame frame)
        {
            for (int i = 0; i < frame.ConfigurationCells.Count; i++)
            {
                ConfigurationFrameCell cell = frame.ConfigurationCells[i];
                foreach (var step in CellSerializationSteps)
                {
                    step(data, cell);
                }
            }
        }

        protected void AppendDataRate(List<byte> data, ConfigurationFrame frame)
        {
            BigEndian.AppendBytes((short)frame.DataRate, data);
        }

        protected void AppendNominalFreq(List<byte> data, ConfigurationFrameCell cell)
        {
            // Hz50 writes 1 and any other value writes 0, the inverse of ParseNominalFreq's bit 0
            // test.
            BigEndian.AppendBytes((ushort)(cell.NominalFrequency == GridFrequency.Hz50 ? 1 : 0), data);
        }

        protected void AppendConfigChangeCount(List<byte> data, ConfigurationFrameCell cell)
        {
            BigEndian.AppendBytes((ushort)cell.ConfigurationChangeCounter, data);
        }

        protected void AppendChannelScalings(List<byte> data, ConfigurationFrameCell cell)
        {
            AppendPhasorScaling(cell, data);
            AppendAnalogScaling(cell, data);
            AppendDigitalScaling(cell, data);
        }

        protected void AppendChannelNames(List<byte> data, ConfigurationFrameCell cell)
        {
            AppendChannelNames(cell.PhasorChannels.Select(c => c.Name), data);
            AppendChannelNames(cell.AnalogChannels.Select(c => c.Name), data);
            AppendChannelNames(cell.DigitalChannels.SelectMany(c => c.ChannelNames), data);
        }

        /// <summary>
        /// Counts are truncated to ushort, while the parser rejects any count above 256.
        /// </summary>
        protected void AppendChannelLengths(List<byte> data, ConfigurationFrameCell cell)
        {
            BigEndian.AppendBytes((ushort)cell.PhasorChannels.Count, data);
            BigEndian.AppendBytes((ushort)cell.AnalogChannels.Count, data);
            BigEndian.AppendBytes((ushort)cell.DigitalChannels.Count, data);
        }

        protected void AppendCellFormat(List<byte> data, ConfigurationFrameCell cell)
        {
            BigEndian.AppendBytes(GetPhasorFormatFlags(cell), data);
        }

        protected void AppendCellId(List<byte> data, ConfigurationFrameCell cell)
        {
            BigEndian.AppendBytes(cell.SourceId, data);
        }

        protected void AppendCellName(List<byte> data, ConfigurationFrameCell cell)
        {
            AppendString(cell.StationName, data);
        }

        protected void AppendNumberOfPmus(List<byte> data, ConfigurationFrame frame)
        {
            BigEndian.AppendBytes((ushort)frame.ConfigurationCells.Count, data);
        }

        protected void AppendTimebase(List<byte> data, ConfigurationFrame frame)
        {
            BigEndian.AppendBytes(frame.Timebase, data);
        }

        /// <summary>
        /// The inverse of ParsePhasorScalings. For int16 phasors the factor is multiplied by 100000
        /// (0.5 becomes 50000) and ORed with the current bit. Float phasors write a scaling of 1.
        /// </summary>
        protected virtual void AppendPhasorScaling(ConfigurationFrameCell cfgCell, List<byte> data)
        {
            foreach (var phasor in cfgCell.PhasorChannels)
            {
                int quantityTypeBits = (phasor.Quantity == PhasorQuantityType.Current) ? 0x01_00_00_00 : 0x00_00_00_00;
                decimal scalingFic = decimal.One;
                if (cfgCell.PhasorDataFormat != ValueDataFormat.Float32)
                {
                    scalingFic = phasor.ScalingFactor;
                    scalingFic *= 100_000;
                }
                // Math.Round with no mode uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes
                // 4.
                UInt24 scalingTrunc = (UInt24)Math.Round(scalingFic);
                BigEndian.AppendBytes((uint)(quantityTypeBits | scalingTrunc), data);
            }
        }

        protected virtual void AppendAnalogScaling(ConfigurationFrameCell cfgCell, List<byte> data)
        {
            foreach (var an in cfgCell.AnalogChannels)
            {
                // Maps the type back to its flag value, then keeps only the type bits so a stray
                // scaling bit cannot leak in.
                long analogTypeBits = FlagsMapper.MapSingleExact(an.Type, AnalogTypeMappings) & AnalogTypeMappingsFlagsMask;
                // Float analogs always write a scaling of 1.
                uint scalingTrunc = 1 & AnalogTypeMappingsScalingMask;
                if (cfgCell.AnalogsDataFormat != ValueDataFormat.Float32)
                {
                    // The rounded factor is masked to 24 bits so it cannot overwrite the type
                    // byte. A factor of 10 with type Rms gives 0x01_00_00_0A.
                    scalingTrunc = ((uint)(Int24)Math.Round(an.ScalingFactor)) & AnalogTypeMappingsScalingMask;
                }
                BigEndian.AppendBytes((uint)(analogTypeBits | scalingTrunc), data);
            }
        }

        protected virtual void AppendDigitalScaling(ConfigurationFrameCell cfgCell, List<byte> data)
        {
            foreach (var dg in cfgCell.DigitalChannels)
            {
                BigEndian.AppendBytes(dg.DefaultBitState, data);
                BigEndian.AppendBytes(dg.UsedChannelBits, data);
            }
        }

        /// <summary>
        /// Sets the same four bits that ParseCellFormat reads, with bits above 3 always zero.
        /// </summary>
        protected ushort GetPhasorFormatFlags(ConfigurationFrameCell cfgCell)
        {
            int flags = 0;
            if (cfgCell.FreqDataFormat == ValueDataFormat.Float32)
            {
                flags |= 0x8;
            }
            if (cfgCell.AnalogsDataFormat == ValueDataFormat.Float32)
            {
                flags |= 0x4;
            }
            if (cfgCell.PhasorDataFormat == ValueDataFormat.Float32)
            {
                flags |= 0x2;
            }
            if (cfgCell.PhasorCoordinatesFormat == CoordinateFormat.Polar)
            {
                flags |= 0x1;
            }
            return (ushort)flags;
        }

        /// <summary>
        /// Each name is written as one fixed-width field through AppendString, in the order the
        /// caller enumerates them.
        /// </summary>
        protected void AppendChannelNames(IEnumerable<string> channels, List<byte> data)
        {
            foreach (var ch in channels)
            {
                AppendString(ch, data);
            }
        }

        /// <summary>
        /// The width here must match what ParseString consumes, or every field after the first name
        /// will be misaligned on the way back.
        /// </summary>
        protected virtual void AppendString(string value, List<byte> output)
        {
            output.AddRange(FixedStringSerializer.Serialize(value, 16));
        }
    }
}
