using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Parsing
{
    /// <summary>
    /// A waveform block the device sends in answer to a "WAVINF" request, all fields ASCII hex:
    /// "WB", message counter (8), block number (4), unix time (8), channel flags (4), voltage
    /// range (4) and exponent (4), current range (4) and exponent (4), then SamplesPerBlock rows of
    /// offset in ns (8) and one signed 16-bit value (4) for each of the 8 channels (voltage
    /// phases 1, 2, 3, N, then current), and the CRC. A value is raw * 10^exponent, scaled by the
    /// correction factor of the PMU's measurement group; only the flagged channels become samples.
    /// The native data keeps all eight channels, named as the phases 1, 2, 3 and N.
    /// </summary>
    [System.CLSCompliant(false)]
    public class WaveformBlockParser : AsciiCookieParserBase<RawWaveformBlock>
    {
        public const int SamplesPerBlock = 16;
        public const int Channels = 8;
        private const int HeaderLength = 42;
        private const int RowLength = 8 + Channels * 4;

        private readonly int _pmuId;
        private readonly Func<int, long, MeasurementGroup> _getMeasurementGroup;

        public WaveformBlockParser(int pmuId, Func<int, long, MeasurementGroup> getMeasurementGroup)
            : base(Endian.Little)
        {
            _pmuId = pmuId;
            _getMeasurementGroup = getMeasurementGroup;
        }

        public override int Length => HeaderLength + SamplesPerBlock * RowLength + 4;

        public override string Cookie => "WB";

        public override bool EndsWithAsciiCrc => true;

        public override IParserResult<RawWaveformBlock> ParseActualData(IIndexable<byte> source)
        {
            var block = new RawWaveformBlock
            {
                MessageCounter = source.ToHexUInt32(2),
                BlockNumber = source.ToHexUInt16(10),
                UnixTimestamp = source.ToHexUInt32(14),
                SelectedChannelFlags = source.ToHexUInt16(22),
            };
            var wf = new NativeWfData(Channels, SamplesPerBlock)
            {
                URange = source.ToHexUInt16(26),
                UExp = (short)source.ToHexUInt16(30),
                IRange = source.ToHexUInt16(34),
                IExp = (short)source.ToHexUInt16(38),
            };
            block.NativeWfData = wf;
            for (int c = 0; c < Channels; c++)
            {
                wf.ChannelIds.Add((byte)c);
                wf.ChannelDefs.Add(new ChannelInfo(c < 4 ? QuantityType.Voltage : QuantityType.Current, (byte)((c % 4 + 1) % 4), AnalysisProperty.Undefined));
            }

            var group = _getMeasurementGroup(_pmuId, UnixTimeTag.UnixTimeToDateTimeUTC(block.UnixTimestamp).Ticks);
            for (int s = 0; s < SamplesPerBlock; s++)
            {
                var idx = HeaderLength + s * RowLength;
                wf.Timestamps[s] = (int)source.ToHexUInt32(idx);
                for (int c = 0; c < Channels; c++)
                {
                    var raw = (short)source.ToHexUInt16(idx + 8 + c * 4);
                    wf.Samples[c][s] = raw;
                    if ((block.SelectedChannelFlags & (1 << c)) == 0)
                        continue;
                    var quantity = c < 4 ? QuantityType.Voltage : QuantityType.Current;
                    var scale = group?.GetNormalizedFactor(quantity, (c % 4 + 1) % 4).Scale ?? 1f;
                    block.Samples.Add(new Sample
                    {
                        UnixTimestamp = (int)block.UnixTimestamp,
                        OffsetNs = wf.Timestamps[s],
                        ChannelId = (byte)c,
                        Value = (float)(raw * Math.Pow(10, c < 4 ? wf.UExp : wf.IExp)) * scale,
                        DeviceId = _pmuId,
                    });
                }
            }
            return ParserResult.Success(block, Length);
        }
    }
}
