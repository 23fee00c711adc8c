/*
 * Parses a waveform record: RecStart, then the waveform-properties header, then one block of
 * 16-bit samples per channel, voltage first and current second. totalIndex tracks the absolute
 * position, and each stage re-slices the source from it. The properties supply the sample-data
 * size and the per-channel gains used by WfCountsConverter. Unlike IP records, no RecEnd footer is
 * read.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
	internal class WaveformRecordParser : IParser<WaveformRecord>
	{
	    private static readonly ILog Log = LogManager.GetLogger(typeof (WaveformRecordParser));

		private readonly IRecordListEntry _entry;

		public WaveformRecordParser(IRecordListEntry entry)
		{
			_entry = entry;
		}

		public IParserResult<WaveformRecord> Parse(IIndexable<byte> source)
		{
			WaveformRecord rec = new WaveformRecord {
                Header = _entry
            };

			Log.Info("Started parsing, total record length is ", source.Length, " bytes");

		    int totalIndex = 0;
			IIndexable<byte> waveformByteSource = source;

		    {
            
		        // Create common RecStart parser
		        RecStartParser startParser = new RecStartParser();
		        IParserResult<RecStart> resultRecStart = startParser.Parse(waveformByteSource);
		        if (resultRecStart.Type != ParserResultType.Success)
		        {
		            Log.Error("Failed parsing RecStart with " + resultRecStart);
		            return ParserResult.FromOther<WaveformRecord, RecStart>(resultRecStart);
		        }

		        Log.Info("RecStart parsed, rec_no is ", resultRecStart.Value.RecNo.ToString());
		        // NextOffset is relative to the slice passed in, so it is added to totalIndex
		        // before re-slicing the original source.
		        totalIndex += resultRecStart.NextOffset;
		        waveformByteSource = source.Offset(totalIndex);
		    }

		    // Create recwf_start parser
		    RecWfStartParser wfStartParser = new RecWfStartParser();
		    var wfStartResult = wfStartParser.Parse(waveformByteSource);
		    if (wfStartResult.Type != ParserResultType.Success)
		    {
		        Log.Error("Failed parsing RecWfStart with " + wfStartResult);
		        return ParserResult.FromOther<WaveformRecord, WaveformProperties>(wfStartResult);
		    }

		    Log.Info("RecWfStart parsed: ", wfStartResult.Value.ToString());
            totalIndex += wfStartResult.NextOffset;
            waveformByteSource = source.Offset(totalIndex);

		    rec.WfProperties = wfStartResult.Value;

		    // The order of the returned channels fixes the order in which the sample blocks are
		    // read.
		    IChannelInfo[] channels = GetChannels(_entry, wfStartResult.Value);

            // DataLength refers to both channels, so half available per channel. Also length is in bytes
			int lengthPerChannelInDatapoints = wfStartResult.Value.RawProperties.TotalLengthInBytes/channels.Length / sizeof(ushort);
		    int lengthPerChannelInBytes = lengthPerChannelInDatapoints*sizeof (ushort);
		    List<ISeries> seriesList = new List<ISeries>();
			for (int seriesIndex = 0; seriesIndex < channels.Length; seriesIndex++)
			{
                // Get raw data bytes and convert them to short values
                waveformByteSource = source.Offset(totalIndex);
			    var rawByteSeriesData = waveformByteSource.ToArray(0, lengthPerChannelInBytes);
			    short[] rawShortSeriesData = new short[lengthPerChannelInDatapoints];
			    // BlockCopy copies raw bytes, so each byte pair is read as a short in the host
			    // machine's byte order.
			    Buffer.BlockCopy(rawByteSeriesData, 0, rawShortSeriesData, 0, lengthPerChannelInBytes);

			    // Converted short values to readable U / I values
				WfCountsConverter converter = new WfCountsConverter(channels[seriesIndex].Range.Gain, channels[seriesIndex].Channel.Quantity);
                // Every sample is converted, so each series has exactly
                // lengthPerChannelInDatapoints values.
                float?[] converted = rawShortSeriesData.Select(converter.GetMeasuredValue).ToArray();

                // Transform result to waveform series
                var series = new SinglePrecisionSeries(channels[seriesIndex], converted);
				seriesList.Add(series);
				totalIndex += lengthPerChannelInBytes;
			}

            rec.Series = seriesList.ToArray();
			// The offset covers both headers and both sample blocks. Leftover bytes from a total
			// not divisible by four are not counted.
			return ParserResult.Success(rec, totalIndex);
		}

		/// <summary>
		/// Both channels take the torch number from the entry and their gain from the raw
		/// properties: GainU for voltage and GainI for current.
		/// </summary>
		private IChannelInfo[] GetChannels(IRecordListEntry _entry, WaveformProperties wfProps)
		{
			ChannelInfo channelInfoU = new ChannelInfo
			{
				Channel = new Channel
				{
					Quantity = QuantityType.Voltage,
					TorchNumber = _entry.TorchNumber
				},
				Range = new SimpleChannelRange
				{
					Gain = wfProps.RawProperties.GainU
				}
			};

			ChannelInfo channelInfoI = new ChannelInfo
			{
				Channel = new Channel
				{
					Quantity = QuantityType.Current,
					TorchNumber = _entry.TorchNumber
				},
				Range = new SimpleChannelRange
				{
					Gain = wfProps.RawProperties.GainI
				}
			};

			return new IChannelInfo[] { channelInfoU, channelInfoI};
		}
    }
}
