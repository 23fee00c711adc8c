/*
 * Reads the waveform-properties header that follows RecStart in waveform records. It deserializes
 * the header into RecWfStartNative and keeps both the raw fields and scaled values. The header
 * size, and so the expected and consumed length, is the marshalled size of that struct.
 */
using System.Runtime.InteropServices;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
	// The record properties
	internal class RecWfStartParser : BinaryCookieParserBase<WaveformProperties>
	{
		/// <summary>
		/// Computed once per instance. Changing the native struct's fields changes both the
		/// expected length and the offset where waveform samples start.
		/// </summary>
		private readonly int _length = Marshal.SizeOf(typeof(RecWfStartNative));

		public RecWfStartParser() : base(Endian.Little)
		{
		}

        public override byte[] CookieBytes
        {
            get
            {
                return new byte[] { 0xCA, 0xCE };
            }
        }

        public override int Length
        {
            get { return _length; }
        }

        public override IParserResult<WaveformProperties> ParseActualData(IIndexable<byte> source)
        {
            RecWfStartNative native = RawSerializer.Deserialize<RecWfStartNative>(source);
            // TotalLengthInBytes is the sample-data size that WaveformRecordParser splits between
            // the channels.
            RawProperties rawProps = new RawProperties
            {
                GainU = native.gainU,
                GainI = native.gainI,

                PeakU = native.peakU,
                PeakI = native.peakI,
                PeakMs = native.peakMs,

                BaseU = native.baseU,
                BaseI = native.baseI,
                BaseMs = native.baseMs,

                Trig_I = native.trig_I,
                Freq = native.freq,
                Spare = native.spare,

                TotalLengthInBytes = (int) native.len
            };

            // Voltages are scaled by 1/100, currents by 1/10, and times and frequency by 1/100. A
            // raw peakU of 2350 gives 23.5, and a raw peakI of 1234 gives 123.4.
            const float u_factor = 1 / 100.0f;
            const float i_factor = 1 / 10.0f;
            const float factor = 1 / 100.0f;
            const float factor2 = 1 / 100.0f;

            WaveformProperties props = new WaveformProperties
            {
                RawProperties = rawProps,
                PeakU = native.peakU * u_factor,
                BaseU = native.baseU * u_factor,
                BaseI = native.baseI * i_factor,
                PeakI = native.peakI * i_factor,
                Trig_I = native.trig_I * i_factor,
                BaseMs = native.baseMs * factor,
                PeakMs = native.peakMs * factor,
                Freq = native.freq * factor2
            };

            return ParserResult.Success(props, this.Length);
        }
	}
}
