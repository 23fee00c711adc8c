namespace Obtarel.Pmu.Entities
{
    public partial class Timestamp
    {
        /// <summary>
        /// Waveform samples the device recorded with this packet, which the frame parsers put in
        /// the upper 16 bits of the quality info.
        /// </summary>
        public int NumberOfWaveformSamples => (int)((QualityInfo >> 16) & 0xFFFF);
    }
}
