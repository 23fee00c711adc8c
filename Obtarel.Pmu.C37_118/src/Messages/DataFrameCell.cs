/*
 * Holds the measured values of one PMU in a data frame: status flags, phasors, frequency, rate of
 * change of frequency, analogs and digital words. DigitalField pairs one 16-bit digital word with
 * its names.
 */
using System.Collections.Generic;
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.MathExt;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    /// AllFields makes protobuf-net serialize the private fields, including the compiler-made
    /// backing fields of the auto-properties.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public class DataFrameCell
    {
        public DataFrameCellTimeQuality TimeQuality { get; set; }
        public DataFrameGeneralStatus GeneralStatus { get; set; }
        public DataFrameTriggerReason TriggerReason { get; set; }
        public DataFrameSyncStatus SyncStatus { get; set; }

        private readonly List<Vector> _phasors = new List<Vector>();
        public IList<Vector> Phasors
        {
            get { return _phasors; }
        }

        /// <summary>
        ///     Signal frequency, Hz.
        /// </summary>
        public Scalar Freq { get; set; }

        /// <summary>
        ///     Rate of change of frequency, Hz/s.
        /// </summary>
        public Scalar DFreq { get; set; }

        private readonly List<AnalogValue> _analogs = new List<AnalogValue>();
        public IList<AnalogValue> Analogs
        {
            get { return _analogs; }
        }

        private readonly List<DigitalField> _digitals = new List<DigitalField>();
        public IList<DigitalField> Digitals
        {
            get { return _digitals; }
        }

        public DataFrameCell()
        {
            // A new cell reports NotSupported time quality until a caller sets a different value.
            TimeQuality = DataFrameCellTimeQuality.NotSupported;
        }
    }

    /// <summary>
    /// A representation of a typed digital channel value.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public struct DigitalField
    {
        /// <summary>
        /// Both fields are readonly and set only by the constructor, so a DigitalField cannot
        /// change after it is created.
        /// </summary>
        private readonly ushort _value;
        private readonly IIndexable<string> _names;

        public ushort Value { get { return _value;} }
        public IIndexable<string> Names { get { return _names; } }

        public DigitalField(ushort value, IIndexable<string> names)
        {
            _value = value;
            _names = names;
        }
    }
}
