/*
 * Holds one downloaded block of waveform data: message counter, Unix timestamp, block number,
 * selected channel flags and a sample list. On failure it instead carries an error code and an
 * optional last valid block number. ToString renders either the error text or the channel flags
 * and sample count, depending on BlockDownloadFailed.
 */
using System;
using System.Collections.Generic;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Messages
{
    /// <summary>
    /// Represents a separately downloadable and parseable 
    /// block of waveform data.
    /// </summary>
    [CLSCompliant(false)]
    public class RawWaveformBlock
    {
        /// <summary>
        /// Created with the instance and never replaced; the sample constructor appends to it.
        /// </summary>
        private readonly IList<Sample> _samples = new List<Sample>();

        public uint MessageCounter { get; set; }
        public uint UnixTimestamp { get; set; }
        public ushort BlockNumber { get; set; }
        public ushort SelectedChannelFlags { get; set; }
        public IList<Sample> Samples
        {
            get { return _samples; }
        }

        public bool BlockDownloadFailed { get; set; }
        public WaveformErrorCode DownloadError { get; set; }
        public ushort? LastValidBlockNumber { get; set; }

        public NativeWfData NativeWfData { get; set; }

        public RawWaveformBlock(IEnumerable<Sample> samples)
        {
            // AddRange here is an extension, since IList<T> has none of its own.
            _samples.AddRange(samples);
        }

        public RawWaveformBlock()
        { }


        public string ErrorInfo
        {
            get
            {
                // The error is shown by name and as four hex digits, so a code of 5 prints
                // "(0x0005)".
                string s = "ERROR: {0} (0x{1:X4})".FormatWith(DownloadError, (int)DownloadError);
                if (LastValidBlockNumber.HasValue)
                {
                    s += ": last valid block is " + LastValidBlockNumber.Value;
                }
                return s;
            }
        }

        public override string ToString()
        {
            // Index {0} appears twice, so the counter is printed in decimal and as eight hex
            // digits.
            return "Wf block: Counter: {0} (0x{0:X8}), Timestamp: {1} ({2}), Block no: {3}, {4}".FormatWith(
                MessageCounter,
                UnixTimestamp,
                UnixTimeTag.UnixTimeToDateTimeUTC(UnixTimestamp, 0).ToSortableUTCString(),
                BlockNumber,
                BlockDownloadFailed ? ErrorInfo : "Channels: {0}, Samples x Channels: {1}".FormatWith(SelectedChannelFlags, Samples.Count.ToString()));
        }
    }
}
