/*
 * Converts the body of a phasor data frame to and from bytes, with one cell for each configuration
 * cell of the current configuration held in the serializer context. Each cell is handled by an
 * ordered list of steps: status word, phasors, frequency, DFreq, analogs and digitals. Writing and
 * reading therefore walk the fields in the same sequence, and the two lists must stay aligned.
 * Each value step reads the matching configuration cell to choose between 32-bit float and 16-bit
 * integer encodings and, for phasors, between rectangular and polar coordinates. Missing values
 * travel as NaN in float fields and as the 0x8000 marker in 16-bit value fields, and reading turns
 * the marker back into NaN.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.MathExt;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;

// ReSharper disable TooWideLocalVariableScope
// ReSharper disable UseStringInterpolation

namespace Obtarel.Pmu.C37_118.Serializers
{
    /// <summary>
    /// Holds the step lists and the status-bit tables. The tables and masks are exposed through
    /// virtual properties, so a subclass can change the bit layout without touching the append and
    /// parse steps.
    /// </summary>
    public class DataFrameSerializer : IFrameBodySerializer<DataFrame>
    {
        #region Nested

        /// <summary>
        /// A write step appends the bytes of one field of dataCell to output, using cfgCell to
        /// choose the encoding; it returns nothing and reports count mismatches by throwing.
        /// </summary>
        public delegate void SerializationStep(List<byte> output, DataFrameCell dataCell, ConfigurationFrameCell cfgCell);

        /// <summary>
        /// A read step gets input already positioned at its field and fills dataCell. It returns
        /// the cell with NextOffset set to the number of bytes it consumed, which the caller adds
        /// to its running offset.
        /// </summary>
        public delegate ParserResultLite<DataFrameCell> DeserializationStep(IIndexable<byte> input, DataFrameCell dataCell, ConfigurationFrameCell cfgCell);

        #endregion

        #region C-tor

        public DataFrameSerializer()
        {
            // The order here is the wire order of the fields inside a cell. It has to match
            // DeserializationSteps entry for entry, or a written frame would be read back with its
            // fields shifted.
            SerializationSteps = new List<SerializationStep>
            {
                AppendStatus,
                AppendPhasors,
                AppendFreq,
                AppendDFreq,
                AppendAnalogs,
                AppendDigitals,
            };

            // Mirrors SerializationSteps. Each step reads relative to the offset left by the one
            // before, so the position of every field depends on the widths of all earlier fields.
            DeserializationSteps = new List<DeserializationStep>
            {
                ParseStatus,
                ParsePhasors,
                ParseFreq,
                ParseDFreq,
                ParseAnalogs,
                ParseDigitals,
            };
        }

        #endregion

        #region Protected fields

        /// <summary>
        /// Protected so a subclass can insert, replace or remove steps; any change has to be made
        /// in both lists to keep the wire order symmetric.
        /// </summary>
        protected readonly List<SerializationStep> SerializationSteps;

        protected readonly List<DeserializationStep> DeserializationSteps;

        /// <summary>
        /// Each entry pairs one bit of the 16-bit status word with a general status flag. Bits
        /// 0x0200 through 0x8000 sit above the ranges used by the time quality, trigger and sync
        /// tables, so all four can be OR-ed into one word without overlap.
        /// </summary>
        private readonly List<FMap<DataFrameGeneralStatus>> _generalStatusFlagMapping = new List<FMap<DataFrameGeneralStatus>>
        {
          FMap.Create
          (
            0x0200,
            DataFrameGeneralStatus.DataModifiedPostProcessing
          ),
          FMap.Create
          (
            0x0400,
            DataFrameGeneralStatus.ConfigurationChangedLastMinuteOrOfflineMoreThanAMinute
          ),
          FMap.Create
          (
            0x0800,
            DataFrameGeneralStatus.PmuTriggerDetected
          ),
          FMap.Create
          (
            0x1000,
            DataFrameGeneralStatus.SortDataByArrivalInsteadOfTimestamp
          ),
          FMap.Create
          (
            0x2000,
            DataFrameGeneralStatus.PmuSyncLoss
          ),
          FMap.Create
          (
            0x4000,
            DataFrameGeneralStatus.PmuError
          ),
          FMap.Create
          (
            0x8000,
            DataFrameGeneralStatus.TestModeOrDataInvalid
          )
        };

        /// <summary>
        /// These values are three-bit codes in bits 6 to 8 (mask 0x01C0) rather than independent
        /// flags, so exactly one entry applies; for example, 0x00C0 is code 3, ClockWithin10us.
        /// </summary>
        private readonly List<FMap<DataFrameCellTimeQuality>> _dataFrameCellTimeQualityMapping = new List<FMap<DataFrameCellTimeQuality>>
        {
          FMap.Create(0x0000, DataFrameCellTimeQuality.NotSupported),
          FMap.Create(0x0040, DataFrameCellTimeQuality.ClockWithin100ns),
          FMap.Create(0x0080, DataFrameCellTimeQuality.ClockWithin1us),
          FMap.Create(0x00C0, DataFrameCellTimeQuality.ClockWithin10us),
          FMap.Create(0x0100, DataFrameCellTimeQuality.ClockWithin100us),
          FMap.Create(0x0140, DataFrameCellTimeQuality.ClockWithin1ms),
          FMap.Create(0x0180, DataFrameCellTimeQuality.ClockWithin10ms),
          FMap.Create(0x01C0, DataFrameCellTimeQuality.ClockOver10msOrUnknown),
        };

        /// <summary>
        /// A four-bit code in the low nibble (mask 0x000F). 0x0003 is a code of its own, not bits
        /// 0x0001 and 0x0002 together, which is why it is looked up as a single exact value.
        /// </summary>
        private readonly List<FMap<DataFrameTriggerReason>> _triggerReasonFlagMapping = new List<FMap<DataFrameTriggerReason>>
        {
          FMap.Create(0x0001, DataFrameTriggerReason.TriggerMagnitudeLow),
          FMap.Create(0x0002, DataFrameTriggerReason.TriggerMagnitudeHigh),
          FMap.Create(0x0003, DataFrameTriggerReason.TriggerPhaseAngleDiff),
          FMap.Create(0x0004, DataFrameTriggerReason.TriggerFreqHighLow),
          FMap.Create(0x0005, DataFrameTriggerReason.TriggerDFHigh),
          FMap.Create(0x0006, DataFrameTriggerReason.TriggerReserved),
          FMap.Create(0x0007, DataFrameTriggerReason.TriggerDigitalInput),
          FMap.Create(0x0008, DataFrameTriggerReason.TriggerSpareReasonsFlag),
        };

        /// <summary>
        /// A two-bit code in bits 4 and 5 (mask 0x0030). A zero code maps to TimeSyncFullLocked, so
        /// a status word with those bits clear reads as locked.
        /// </summary>
        private readonly List<FMap<DataFrameSyncStatus>> _timeSyncFlagMapping = new List<FMap<DataFrameSyncStatus>>
        {
          FMap.Create(0x0000, DataFrameSyncStatus.TimeSyncFullLocked),
          FMap.Create(0x0010, DataFrameSyncStatus.TimeSyncUnlockedOver10s),
          FMap.Create(0x0020, DataFrameSyncStatus.TimeSyncUnlockedOver100s),
          FMap.Create(0x0030, DataFrameSyncStatus.TimeSyncUnlockedOver1000s)
        }; 

        #endregion

        #region CanSerialize

        /// <summary>
        /// Only V1_2005 data frames are accepted; any other version or frame type is refused.
        /// </summary>
        public bool CanSerialize(VersionedFrameType type)
        {
            return type.Type == FrameType.DataFrame && type.Version == ProtocolVersion.V1_2005;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Walks data cells and configuration cells pairwise by index and runs every write step on
        /// each pair, so the configuration decides the layout of every cell. Bytes are appended to
        /// data as they are produced, so if a step throws for a later cell, the bytes of earlier
        /// cells stay in the list.
        /// </summary>
        public void SerializeFrameBody(List<byte> data, DataFrame instance, FrameSerializerContext ctx)
        {
            // Cells are matched by position, so a count mismatch would pair a data cell with the
            // wrong configuration; it is rejected before anything is written.
            if (instance.DataCells.Count != ctx.CurrentConfig.ConfigurationCells.Count)
            {
                throw new InvalidOperationException
                (
                  "Configuration cells count ({0}) does not match data cells count ({1})"
                    .FormatWith(ctx.CurrentConfig.ConfigurationCells.Count, instance.DataCells.Count)
                );
            }

            for (var i = 0; i < instance.DataCells.Count; i++)
            {
                var dataCell = instance.DataCells[i];
                var cfgCell = ctx.CurrentConfig.ConfigurationCells[i];

                foreach (var step in SerializationSteps)
                {
                    step(data, dataCell, cfgCell);
                }
            }
        }

        #endregion

        #region Deserialization

        /// <summary>
        /// The number of cells comes from the configuration, because the body carries no cell
        /// count. For example, a cell with two 16-bit polar phasors, 16-bit frequency and DFreq,
        /// one float analog and one digital takes 2 + 8 + 2 + 2 + 4 + 2 = 20 bytes, so the second
        /// cell starts at offset 20.
        /// </summary>
        public ParserResultLite<DataFrame> DeserializeFrameBody(IIndexable<byte> data, FrameSerializerContext ctx)
        {
            var cells = new List<DataFrameCell>();
            var offset = 0;

            for (var i = 0; i < ctx.CurrentConfig.ConfigurationCells.Count; i++)
            {
                var cfgCell = ctx.CurrentConfig.ConfigurationCells[i];
                // A fresh cell is created for each configuration cell. The steps add to its
                // Phasors, Analogs and Digitals lists, so reusing a cell would pile up values from
                // earlier cells.
                var dataCell = new DataFrameCell();

                foreach (var step in DeserializationSteps)
                {
                    // Each step sees the input shifted to the current position and reads from its
                    // own index 0.
                    var stepResult = step(data.Offset(offset), dataCell, cfgCell);

                    if (!stepResult.IsSuccess)
                    {
                        // The first failing step ends the whole frame: its failure becomes the
                        // frame result, and cells parsed so far are dropped.
                        return ParserResultLite<DataFrame>.FromOther(stepResult);
                    }

                    // NextOffset is the byte count consumed by that step, so adding it moves past
                    // the field.
                    offset += stepResult.NextOffset;

                    // The cell returned by the step is the one carried forward, so a step may
                    // return a different instance than it received.
                    dataCell = stepResult.Value;
                }

                cells.Add(dataCell);
            }
            
            // PMU id and timestamp come from the context, since the body holds neither; the
            // returned offset is the total byte count of all cells.
            return ParserResultLite.Success
            (
                new DataFrame(ctx.PmuId, ctx.Timestamp, cells.AsIndexable()),
                offset
            );
        }

        #endregion

        #region Status

        /// <summary>
        /// 0x8000 is the most negative 16-bit integer and marks a missing value in 16-bit value
        /// fields. ScaleS16 and the frequency writers clamp to ±32767, so they never produce it for
        /// a real value.
        /// </summary>
        public static ushort AbsentU16Value
        {
            get { return 0x8000; }
        }

        protected virtual List<FMap<DataFrameGeneralStatus>> GeneralStatusFlagMappings
        {
            get { return _generalStatusFlagMapping; }
        }

        protected virtual List<FMap<DataFrameCellTimeQuality>> DataFrameCellTimeQualityMapping
        {
            get { return _dataFrameCellTimeQualityMapping; }
        }

        protected virtual List<FMap<DataFrameTriggerReason>> TriggerReasonFlagMapping
        {
            get { return _triggerReasonFlagMapping; }
        }

        /// <summary>
        /// ParseStatus applies this mask before looking the code up in TriggerReasonFlagMapping, so
        /// the mask and the table must describe the same bits.
        /// </summary>
        protected virtual int TriggerReasonFlagsMask
        {
            get { return 0x000F; }
        }

        protected virtual List<FMap<DataFrameSyncStatus>> TimeSyncFlagMapping
        {
            get { return _timeSyncFlagMapping; }
        }

        /// <summary>
        /// Masks bits 4 and 5 before the lookup in TimeSyncFlagMapping; it has to cover exactly the
        /// codes listed there.
        /// </summary>
        protected virtual int TimeSyncQualityMask
        {
            get { return 0x0030; }
        }

        /// <summary>
        /// Masks bits 6 to 8 before the lookup in DataFrameCellTimeQualityMapping; it has to cover
        /// exactly the codes listed there.
        /// </summary>
        protected virtual int DataFrameCellTimeQualityMask
        {
            get { return 0x01C0; }
        }

        /// <summary>
        /// Builds the single status word by OR-ing the mapped bits of all four status parts, which
        /// depends on the tables using disjoint bit ranges. The cast to ushort selects a 16-bit
        /// write, matching the two bytes ParseStatus consumes.
        /// </summary>
        protected void AppendStatus(List<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            data.AppendBytes
            (((ushort)(
              0x0000
              | FlagsMapper.MapSingleExact(dataCell.TimeQuality, DataFrameCellTimeQualityMapping)
              | FlagsMapper.Map(dataCell.GeneralStatus, GeneralStatusFlagMappings)
              | FlagsMapper.MapSingleExact(dataCell.TriggerReason, TriggerReasonFlagMapping)
              | FlagsMapper.MapSingleExact(dataCell.SyncStatus, TimeSyncFlagMapping)
            )));
        }

        protected ParserResultLite<DataFrameCell> ParseStatus(IIndexable<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            // The word is decoded four times, each time masked to its own bit range. For example,
            // 0x8241 gives time quality 0x0040 (ClockWithin100ns), trigger 0x0001
            // (TriggerMagnitudeLow), sync 0x0000 (TimeSyncFullLocked) and general bits 0x8000 and
            // 0x0200.
            var flags = data.ToUInt16(0);

            dataCell.TimeQuality = FlagsMapper.MapSingleExact(flags & DataFrameCellTimeQualityMask, DataFrameCellTimeQualityMapping);
            // General status is mapped from the unmasked word; the lower bits used by the other
            // fields have no entry in the general table.
            dataCell.GeneralStatus = FlagsMapper.Map(flags, GeneralStatusFlagMappings);
            dataCell.TriggerReason = FlagsMapper.MapSingleExact(flags & TriggerReasonFlagsMask, TriggerReasonFlagMapping);
            dataCell.SyncStatus = FlagsMapper.MapSingleExact(flags & TimeSyncQualityMask, TimeSyncFlagMapping);

            return ParserResultLite<DataFrameCell>.Success(dataCell, 2);
        }

        #endregion

        #region Phasors

        /// <summary>
        /// Writes one pair of values for each configured phasor channel, in the order of
        /// PhasorChannels. A float pair takes 8 bytes and a 16-bit pair takes 4.
        /// </summary>
        protected static void AppendPhasors(List<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            // Index i addresses both lists, and the parser creates exactly PhasorChannels.Count
            // phasors, so the counts must agree.
            if (dataCell.Phasors.Count != cfgCell.PhasorChannels.Count)
            {
                throw new InvalidOperationException
                (
                  "Phasor channels count ({0}) does not match config ({1})"
                    .FormatWith(dataCell.Phasors.Count, cfgCell.PhasorChannels.Count)
                );
            }

            if (cfgCell.PhasorDataFormat == ValueDataFormat.Float32)
            {
                if (cfgCell.PhasorCoordinatesFormat == CoordinateFormat.Rectangular)
                {
                    for (var i = 0; i < dataCell.Phasors.Count; i++)
                    {
                        var phasor = dataCell.Phasors[i];

                        // A NaN or infinite real part writes both words as NaN, so the reader gets
                        // a NaN phasor rather than half a value.
                        if (phasor.Real.IsNaNOrInfinite())
                        {
                            data.AppendBytes(float.NaN);
                            data.AppendBytes(float.NaN);
                        }
                        else
                        {
                            data.AppendBytes((float)phasor.Real);
                            data.AppendBytes((float)phasor.Imag);
                        }
                    }
                }
                else
                {
                    for (var i = 0; i < dataCell.Phasors.Count; i++)
                    {
                        var phasor = dataCell.Phasors[i];

                        if (phasor.Real.IsNaNOrInfinite())
                        {
                            data.AppendBytes(float.NaN);
                            data.AppendBytes(float.NaN);
                        }
                        else
                        {
                            // Polar float writes the magnitude, then the angle in radians, with
                            // the angle brought into ±π by WrapAngle.
                            data.AppendBytes((float)phasor.Abs);
                            data.AppendBytes(WrapAngle(phasor.Angle));
                        }
                    }
                }
            }
            else
            {
                if (cfgCell.PhasorCoordinatesFormat == CoordinateFormat.Rectangular)
                {
                    for (var i = 0; i < dataCell.Phasors.Count; i++)
                    {
                        var phasor = dataCell.Phasors[i];

                        if (phasor.Real.IsNaNOrInfinite())
                        {
                            // A 16-bit integer cannot hold NaN, so both words carry the 0x8000
                            // marker, which ParsePhasors turns back into NaN.
                            data.AppendBytes(AbsentU16Value);
                            data.AppendBytes(AbsentU16Value);
                        }
                        else
                        {
                            // The stored integer is the value divided by the channel
                            // ScalingFactor. For example, a real part of 100.0 with factor 0.01
                            // gives 10000, while 400.0 would give 40000 and is clamped to 32767.
                            var scaling = cfgCell.PhasorChannels[i].ScalingFactor;

                            data.AppendBytes(ScaleS16(phasor.Real, scaling));
                            data.AppendBytes(ScaleS16(phasor.Imag, scaling));
                        }
                    }
                }
                else
                {
                    for (var i = 0; i < dataCell.Phasors.Count; i++)
                    {
                        var phasor = dataCell.Phasors[i];

                        if (phasor.Real.IsNaNOrInfinite())
                        {
                            data.AppendBytes(AbsentU16Value);
                            data.AppendBytes(AbsentU16Value);
                        }
                        else
                        {
                            var scaling = cfgCell.PhasorChannels[i].ScalingFactor;

                            // The magnitude is unsigned and scaled per channel, while the angle is
                            // stored as radians times 10^4, independent of the channel scaling.
                            data.AppendBytes(ScaleU16(phasor.Abs, scaling));
                            data.AppendBytes(WrapAngleS16(phasor.Angle));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For example, 1.5708 rad is in range and becomes 15708, while 3.5 rad is first wrapped to
        /// about -2.7832 and becomes -27832. π itself gives 31416, inside the short range.
        /// </summary>
        private static short WrapAngleS16(double angle)
        {
            return (short)Math.Round(WrapAngle(angle) * 1e4, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Rounds in decimal, away from zero at .5, and clamps values above 65535 so the cast
        /// cannot wrap.
        /// </summary>
        private static ushort ScaleU16(double p, decimal scaling)
        {
            var v = Math.Round(((decimal) p)/scaling, 0, MidpointRounding.AwayFromZero);

            if (v > ushort.MaxValue)
            {
                v = ushort.MaxValue;
            }

            return (ushort) v;
        }

        /// <summary>
        /// The lower clamp is -32767 rather than -32768, so the result never equals the 0x8000
        /// marker when read back as unsigned. For example, -500.0 with factor 0.01 gives -50000,
        /// which is clamped to -32767.
        /// </summary>
        private static short ScaleS16(double p, decimal scaling)
        {
            var v = Math.Round(((decimal)p)/scaling, 0, MidpointRounding.AwayFromZero);

            if (v > short.MaxValue)
            {
                v = short.MaxValue;
            }
            else if (v < -short.MaxValue)
            {
                v = -short.MaxValue;
            }

            return (short) v;
        }

        /// <summary>
        /// Shifts the angle by at most one full turn, so inputs between -3π and 3π end up within
        /// ±π. The result is narrowed to float for the float writer and for WrapAngleS16.
        /// </summary>
        private static float WrapAngle(double angle)
        {
            if (angle > Math.PI)
            {
                angle -= 2*Math.PI;
            }
            else if (angle < -Math.PI)
            {
                angle += 2*Math.PI;
            }

            return (float) angle;
        }

        /// <summary>
        /// Reads one pair for each channel in PhasorChannels, adds it to dataCell.Phasors and names
        /// each Vector after its channel. The offset grows by 8 or 4 bytes per channel, depending
        /// on the data format.
        /// </summary>
        protected ParserResultLite<DataFrameCell> ParsePhasors(IIndexable<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            var offset = 0;
            var phasors = dataCell.Phasors;

            if (cfgCell.PhasorDataFormat == ValueDataFormat.Float32)
            {
                if (cfgCell.PhasorCoordinatesFormat == CoordinateFormat.Rectangular)
                {
                    for (var i = 0; i < cfgCell.PhasorChannels.Count; i++)
                    {
                        var real = data.ToSingle(offset);
                        offset += 4;

                        var imag = data.ToSingle(offset);
                        offset += 4;

                        phasors.Add(new Vector(real, imag, cfgCell.PhasorChannels[i].Name));
                    }
                }
                else
                {
                    for (var i = 0; i < cfgCell.PhasorChannels.Count; i++)
                    {
                        var abs = data.ToSingle(offset);
                        offset += 4;

                        var angle = data.ToSingle(offset);
                        offset += 4;

                        // Polar float pairs are read as magnitude and angle in radians, matching
                        // what the float writer emits.
                        phasors.Add(Vector.CreateFromMagAngle(abs, angle, cfgCell.PhasorChannels[i].Name));
                    }
                }
            }
            else
            {
                if (cfgCell.PhasorCoordinatesFormat == CoordinateFormat.Rectangular)
                {
                    for (var i = 0; i < cfgCell.PhasorChannels.Count; i++)
                    {
                        var scaling = cfgCell.PhasorChannels[i].ScalingFactor;

                        var real = data.ToInt16(offset);
                        offset += 2;

                        var imag = data.ToInt16(offset);
                        offset += 2;

                        // Raw words equal to 0x8000 become NaN; the others are multiplied by the
                        // channel scaling in decimal and converted to double, so raw 10000 with
                        // factor 0.01 gives 100.0.
                        phasors.Add(new Vector
                        (
                            (ushort) real == AbsentU16Value ? double.NaN : (double) (real*scaling),
                            (ushort) imag == AbsentU16Value ? double.NaN : (double) (imag*scaling),
                            cfgCell.PhasorChannels[i].Name
                        ));
                    }
                }
                else
                {
                    for (var i = 0; i < cfgCell.PhasorChannels.Count; i++)
                    {
                        var scaling = cfgCell.PhasorChannels[i].ScalingFactor;

                        var abs = data.ToUInt16(offset);
                        offset += 2;

                        var angle = data.ToInt16(offset);
                        offset += 2;

                        // The magnitude is read unsigned and the angle signed. The magnitude
                        // becomes NaN when the raw angle word equals the marker, and the angle is
                        // divided by 10^4 to get radians, so 15708 gives 1.5708.
                        phasors.Add(Vector.CreateFromMagAngle((ushort) angle == AbsentU16Value ? double.NaN : (double) (abs*scaling), angle/1e4, cfgCell.PhasorChannels[i].Name));
                    }
                }
            }

            return ParserResultLite.Success(dataCell, offset);
        }

        #endregion

        #region Freqs

        /// <summary>
        /// Names given to the Scalar values that ParseFreq and ParseDFreq create.
        /// </summary>
        private static readonly string FrequencyChannelName = "f";
        private static readonly string RocofChannelName = "df";

        /// <summary>
        /// The float format stores the absolute frequency as it is, NaN included. The 16-bit format
        /// stores the deviation from nominal in thousandths of a hertz.
        /// </summary>
        protected static void AppendFreq(List<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            var real = dataCell.Freq.Value;

            if (cfgCell.FreqDataFormat == ValueDataFormat.Float32)
            {
                data.AppendBytes((float) real);
            }
            else
            {
                if (!double.IsNaN(real))
                {
                    // Any nominal setting other than Hz50 is treated as 60 Hz, and ParseFreq uses
                    // the same rule.
                    var nominal = (cfgCell.NominalFrequency == GridFrequency.Hz50 ? 50.0 : 60.0);
                    var dev = dataCell.Freq.Value - nominal;

                    // A limit of ±32.767 Hz keeps dev*1000 within ±32767, so the short cast cannot
                    // overflow or produce the 0x8000 marker. For example, 49.98 Hz on a 50 Hz
                    // system gives -0.02, written as -20.
                    if (dev > 32.767)
                    {
                        dev = 32.767;
                    }
                    else if (dev < -32.767)
                    {
                        dev = -32.767;
                    }

                    data.AppendBytes((short) (dev*1e3).Round());
                }
                else
                {
                    data.AppendBytes(AbsentU16Value);
                }
            }
        }

        /// <summary>
        /// Uses the same format choice as AppendFreq but with no nominal offset. The 16-bit form is
        /// the value times 100, clamped to ±327.67 so it fits within ±32767; for example, 1.5 is
        /// written as 150.
        /// </summary>
        protected static void AppendDFreq(List<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            var real = dataCell.DFreq.Value;

            if (cfgCell.FreqDataFormat == ValueDataFormat.Float32)
            {
                data.AppendBytes((float) real);
            }
            else
            {
                if (!double.IsNaN(real))
                {
                    if (real > 327.67)
                    {
                        real = 327.67;
                    }
                    else if (real < -327.67)
                    {
                        real = -327.67;
                    }

                    data.AppendBytes((short)(real*1e2));
                }
                else
                {
                    data.AppendBytes(AbsentU16Value);
                }
            }
        }

        /// <summary>
        /// Reads 4 bytes in float format, otherwise 2 bytes holding the deviation from nominal; the
        /// returned offset tells DeserializeFrameBody which width was used.
        /// </summary>
        protected ParserResultLite<DataFrameCell> ParseFreq(IIndexable<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            var offset = 0;
            double value;

            if (cfgCell.FreqDataFormat == ValueDataFormat.Float32)
            {
                value = data.ToSingle(0);
                offset += 4;
            }
            else
            {
                // The same two bytes are read unsigned to test for the marker and signed for the
                // value. The marker yields NaN, which stays NaN after the nominal is added, and
                // raw -20 on a 50 Hz system gives 49.98.
                var dev = data.ToUInt16(0) == AbsentU16Value ? double.NaN : data.ToInt16(0)/1e3;
                value = (cfgCell.NominalFrequency == GridFrequency.Hz50 ? 50.0 : 60.0) + dev;

                offset += 2;
            }

            dataCell.Freq = new Scalar(FrequencyChannelName, value);

            return ParserResultLite.Success(dataCell, offset);
        }

        protected ParserResultLite<DataFrameCell> ParseDFreq(IIndexable<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            var offset = 0;
            double value;

            if (cfgCell.FreqDataFormat == ValueDataFormat.Float32)
            {
                value = data.ToSingle(0);
                offset += 4;
            }
            else
            {
                // Raw 150 reads back as 1.5, and the marker becomes NaN.
                value = data.ToUInt16(0) == AbsentU16Value ? double.NaN : data.ToInt16(0)/1e2;
                offset += 2;
            }

            dataCell.DFreq = new Scalar(RocofChannelName, value);

            return ParserResultLite.Success(dataCell, offset);
        }

        #endregion

        #region Analogs

        /// <summary>
        /// Writes one value for each configured analog channel in channel order: 4 bytes in float
        /// format, otherwise a 16-bit scaled integer.
        /// </summary>
        protected static void AppendAnalogs(List<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            if (dataCell.Analogs.Count != cfgCell.AnalogChannels.Count)
            {
                throw new InvalidOperationException
                (
                  "Analog channels count ({0}) does not match config ({1})"
                    .FormatWith(dataCell.Analogs.Count, cfgCell.AnalogChannels.Count)
                );
            }

            if (cfgCell.AnalogsDataFormat == ValueDataFormat.Float32)
            {
                for (var i = 0; i < dataCell.Analogs.Count; i++)
                {
                    data.AppendBytes((float) dataCell.Analogs[i].Value);
                }
            }
            else
            {
                for (var i = 0; i < dataCell.Analogs.Count; i++)
                {
                    var analog = dataCell.Analogs[i];

                    // Only NaN maps to the marker here; other values go through ScaleS16, whose
                    // clamping keeps them off 0x8000.
                    if (double.IsNaN(analog.Value))
                    {
                        data.AppendBytes(AbsentU16Value);
                    }
                    else
                    {
                        var scaling = cfgCell.AnalogChannels[i].ScalingFactor;

                        data.AppendBytes(ScaleS16(analog.Value, scaling));
                    }
                }
            }
        }

        /// <summary>
        /// The channel count and format come from the configuration. A raw 0x8000 becomes NaN, and
        /// any other word is multiplied by the channel ScalingFactor.
        /// </summary>
        protected ParserResultLite<DataFrameCell> ParseAnalogs(IIndexable<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            var offset = 0;
            var analogs = dataCell.Analogs;

            if (cfgCell.AnalogsDataFormat == ValueDataFormat.Float32)
            {
                for (var i = 0; i < cfgCell.AnalogChannels.Count; i++)
                {
                    var value = data.ToSingle(offset);
                    offset += 4;

                    analogs.Add(new AnalogValue(cfgCell.AnalogChannels[i].Name, value));
                }
            }
            else
            {
                for (var i = 0; i < cfgCell.AnalogChannels.Count; i++)
                {
                    var value = data.ToInt16(offset);
                    offset += 2;

                    var scaling = cfgCell.AnalogChannels[i].ScalingFactor;

                    analogs.Add(new AnalogValue(cfgCell.AnalogChannels[i].Name, (ushort) value == AbsentU16Value ? double.NaN : (double) (value*scaling)));
                }
            }

            return ParserResultLite.Success(dataCell, offset);
        }

        #endregion

        #region Digitals

        /// <summary>
        /// Writes one value for each digital channel with no format choice; ParseDigitals reads
        /// each back as a 16-bit word.
        /// </summary>
        protected static void AppendDigitals(List<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            if (dataCell.Digitals.Count != cfgCell.DigitalChannels.Count)
            {
                throw new InvalidOperationException
                (
                  "Digital channels count ({0}) does not match config ({1})"
                    .FormatWith(dataCell.Digitals.Count, cfgCell.DigitalChannels.Count)
                );
            }

            for (var i = 0; i < dataCell.Digitals.Count; i++)
            {
                data.AppendBytes(dataCell.Digitals[i].Value);
            }
        }

        /// <summary>
        /// Each word is paired with that channel's ChannelNames so its bits can be labelled;
        /// digital words have no absent marker.
        /// </summary>
        protected ParserResultLite<DataFrameCell> ParseDigitals(IIndexable<byte> data, DataFrameCell dataCell, ConfigurationFrameCell cfgCell)
        {
            var offset = 0;
            var digitals = dataCell.Digitals;

            for (var i = 0; i < cfgCell.DigitalChannels.Count; ++i)
            {
                var value = data.ToUInt16(offset);
                offset += 2;

                digitals.Add(new DigitalField(value, cfgCell.DigitalChannels[i].ChannelNames.AsIndexable()));
            }
            return ParserResultLite.Success(dataCell, offset);
        }

        #endregion
    }
}
