/*
 * Holds one PMU's configuration inside a configuration frame: its data formats, phasor, analog and
 * digital channel descriptions, location, timing and nominal frequency. Each channel list is
 * created once per instance and is reachable only through its getter, so callers fill it in place.
 * Clone builds a new cell with the same settings and a change counter one higher.
 * ConfigurationSameAs checks a cell against an earlier one to tell whether the layout changed, and
 * because it ignores the counter, a clone compares as the same as its source.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Obtarel.Extensions;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    /// With implicit fields, protobuf-net numbers the public members itself, so adding or renaming
    /// a public property can change the serialized numbering.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ConfigurationFrameCell
    {
        public ushort SourceId { get; set; }
        public Guid GlobalPmuId { get; set; }
        public string StationName { get; set; }

        public CoordinateFormat PhasorCoordinatesFormat { get; set; }
        public ValueDataFormat PhasorDataFormat { get; set; }
        public ValueDataFormat AnalogsDataFormat { get; set; }
        public ValueDataFormat FreqDataFormat { get; set; }

        /// <summary>
        /// The readonly list reference is never replaced, so every getter call returns the same
        /// list that Clone and ConfigurationSameAs read.
        /// </summary>
        private readonly List<PhasorChannelInfo> _phasorChannels = new List<PhasorChannelInfo>();
        /// <summary>
        /// A list of information about all allocated channels to contain PMU's set of phasors.
        /// </summary>
        public IList<PhasorChannelInfo> PhasorChannels
        {
            get { return _phasorChannels; }
        }

        private readonly List<AnalogChannelInfo> _analogChannels = new List<AnalogChannelInfo>();
        /// <summary>
        /// A list of information about all allocated channels to contain PMU's set of analog values.
        /// </summary>
        public IList<AnalogChannelInfo> AnalogChannels
        {
            get { return _analogChannels; }
        }

        private readonly List<DigitalChannelInfo> _digitalChannels = new List<DigitalChannelInfo>();
        /// <summary>
        /// A list of information about all allocated channels to contain PMU's set of digital status words.
        /// </summary>
        public IList<DigitalChannelInfo> DigitalChannels
        {
            get { return _digitalChannels; }
        }

        /// <summary>
        /// Starts non-null, so a new cell has default coordinates until the setter replaces them.
        /// </summary>
        private GeoCoordinates _coordinates = new GeoCoordinates();
        public GeoCoordinates Coordinates
        {
            get { return _coordinates; }
            set { _coordinates = value; }
        }

        public ServiceClass ServiceClass { get; set; }

        public TimeSpan TotalPhasorWindowLength { get; set; }
        public TimeSpan TotalPhasorGroupDelay { get; set; }
        public GridFrequency NominalFrequency { get; set; }
        public int ConfigurationChangeCounter { get; set; }

        /// <summary>
        ///     Creates a deep copy of this instance.
        /// </summary>
        /// <returns> A deeply copied instance of this one. </returns>
        public ConfigurationFrameCell Clone()
        {
            // The counter is raised by one here, so cloning a cell whose counter is 3 gives a cell
            // with counter 4.
            var result = new ConfigurationFrameCell
            {
                AnalogsDataFormat = AnalogsDataFormat,
                ConfigurationChangeCounter = ConfigurationChangeCounter + 1,
                Coordinates = Coordinates,
                FreqDataFormat = FreqDataFormat,
                NominalFrequency = NominalFrequency,
                GlobalPmuId = GlobalPmuId,
                PhasorCoordinatesFormat = PhasorCoordinatesFormat,
                PhasorDataFormat = PhasorDataFormat,
                TotalPhasorGroupDelay = TotalPhasorGroupDelay,
                ServiceClass = ServiceClass,
                SourceId = SourceId,
                StationName = StationName,
                TotalPhasorWindowLength = TotalPhasorWindowLength
            };

            // The clone gets its own list objects, so adding channels to the clone's lists leaves
            // the source cell's lists unchanged.
            result.AnalogChannels.AddRange(AnalogChannels);
            result.DigitalChannels.AddRange(DigitalChannels);
            result.PhasorChannels.AddRange(PhasorChannels);

            return result;
        }

        /// <summary>
        /// A null previous cell gives false, and the same instance gives true without further
        /// checks.
        /// </summary>
        public bool ConfigurationSameAs(ConfigurationFrameCell previous)
        {
            if (previous == null) return false;
            if (ReferenceEquals(this, previous)) return true;
            // Only the three channel counts are compared here, so a cell with 2 phasors against
            // one with 3 returns false at once.
            if (PhasorChannels.Count != previous.PhasorChannels.Count ||
                AnalogChannels.Count != previous.AnalogChannels.Count ||
                DigitalChannels.Count != previous.DigitalChannels.Count) return false;
            // GlobalPmuId, Coordinates and ConfigurationChangeCounter take no part in this
            // comparison, and StationName is compared by string value.
            if (FreqDataFormat != previous.FreqDataFormat ||
                PhasorCoordinatesFormat != previous.PhasorCoordinatesFormat ||
                PhasorDataFormat != previous.PhasorDataFormat ||
                AnalogsDataFormat != previous.AnalogsDataFormat ||
                NominalFrequency != previous.NominalFrequency ||
                ServiceClass != previous.ServiceClass ||
                SourceId != previous.SourceId ||
                StationName != previous.StationName ||
                TotalPhasorGroupDelay != previous.TotalPhasorGroupDelay ||
                TotalPhasorWindowLength != previous.TotalPhasorWindowLength) return false;

            return true;
        }
    }
}
