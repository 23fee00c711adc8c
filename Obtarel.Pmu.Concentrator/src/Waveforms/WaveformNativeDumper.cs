/*
 * Writes the raw samples of selected waveform downloads to disk as C source text. StartRequest
 * marks a request by its message counter, and ConsumeItem then keeps each error-free block that
 * carries a marked counter. FinishRequest unmarks the counter, takes out its blocks, drops
 * duplicate block numbers, sorts the rest and writes one file of #define headers, a timestamp
 * array and a per-channel sample array. The counter set and the pending block list are shared
 * between these calls, so a block is written only if it arrives between StartRequest and
 * FinishRequest for its counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.C37_118;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.Waveforms
{
    class WaveformNativeDumper : IConsumer<RawWaveformBlock>, IStoppable
    {
        /// <summary>
        /// Logger tagged with this dumper's PMU id; FinishRequest sends every exception it catches
        /// here.
        /// </summary>
        private readonly PmuLog Log;

        private readonly int _pmuId;

        private readonly ConcurrentHashSet<uint> _countersToDumpAsNative = new ConcurrentHashSet<uint>();
        private readonly object _blocksLock = new object();
        /// <summary>
        /// Blocks waiting for their request to finish, possibly for several counters at once; every
        /// access goes through _blocksLock.
        /// </summary>
        private readonly List<RawWaveformBlock> _blocksToDump = new List<RawWaveformBlock>();

        public WaveformNativeDumper(int pmuId)
        {
            _pmuId = pmuId;
            Log = new PmuLog(pmuId, log4net.LogManager.GetLogger(typeof(WaveformNativeDumper)));
        }

        public void ConsumeItem(RawWaveformBlock item)
        {
            if (item.DownloadError != WaveformErrorCode.Ok)
                return;

            // The membership check and the add run under the same lock that FinishRequest takes,
            // so once FinishRequest has removed a counter, no later block for that counter can get
            // into the list.
            lock(_blocksLock)
            {
                if (_countersToDumpAsNative.Contains(item.MessageCounter))
                    _blocksToDump.Add(item);
            }
        }

        public void Stop()
        {
        }

        public void FinishRequest(uint messageCounter)
        {
            try
            {
                var blocksWithMatchingMsgId = new List<RawWaveformBlock>();
                var blocksWithoutMatchingMsgId = new List<RawWaveformBlock>();
                // Under the lock the counter is unmarked and the list is split, so blocks for
                // other counters stay pending; the file is written after the lock is released.
                lock (_blocksLock)
                {
                    _countersToDumpAsNative.Remove(messageCounter);
                    foreach (var block in _blocksToDump)
                    {
                        if (block.MessageCounter == messageCounter)
                            blocksWithMatchingMsgId.Add(block);
                        else
                            blocksWithoutMatchingMsgId.Add(block);
                    }
                    _blocksToDump.Clear();
                    _blocksToDump.AddRange(blocksWithoutMatchingMsgId);
                }
                // A request that produced no usable blocks writes no file.
                if (blocksWithMatchingMsgId.Count == 0)
                    return;
                // Keeps one block per BlockNumber and orders them ascending, so a block delivered
                // twice is written once and the lowest-numbered block supplies the header values.
                blocksWithMatchingMsgId = blocksWithMatchingMsgId.Distinct(x => x.BlockNumber)
                    .OrderBy(x => x.BlockNumber).ToList();
                var saveAs = GetSaveFileName(_pmuId, messageCounter, "c");
                var nBlocks = blocksWithMatchingMsgId.Count;
                var nSamplesPerBlock = blocksWithMatchingMsgId[0].NativeWfData.NumSamples;
                var nChannels = blocksWithMatchingMsgId[0].NativeWfData.NumChannels;

                using (StreamWriter writer = File.CreateText(saveAs))
                {
                    writer.WriteLine($"#define WFDUMP_START_TIMESTAMP \"{UnixTimeTag.UnixTimeToDateTimeUTC(blocksWithMatchingMsgId[0].UnixTimestamp, 0).ToSortableUTCString(false)}\"");
                    writer.WriteLine($"#define WFDUMP_START_UNIX {blocksWithMatchingMsgId[0].UnixTimestamp}");
                    // The total takes the first block's NumSamples for every block: 4 blocks of
                    // 256 samples give 1024.
                    writer.WriteLine($"#define WFDUMP_NUM_SAMPLES {nSamplesPerBlock * nBlocks}");
                    writer.WriteLine($"#define WFDUMP_NUM_CHANNELS {nChannels}");
                    writer.WriteLine();
                    writer.WriteLine($"#define WFDUMP_URange ((U16){blocksWithMatchingMsgId[0].NativeWfData.URange})");
                    writer.WriteLine($"#define WFDUMP_UExp ((S08){blocksWithMatchingMsgId[0].NativeWfData.UExp})");
                    writer.WriteLine($"#define WFDUMP_IRange ((U16){blocksWithMatchingMsgId[0].NativeWfData.IRange})");
                    writer.WriteLine($"#define WFDUMP_IExp ((S08){blocksWithMatchingMsgId[0].NativeWfData.IExp})");
                    writer.WriteLine();
                    writer.WriteLine("S16 WFDUMP_Timestamps25ns[WFDUMP_NUM_SAMPLES] = {");
                    // Timestamps from all blocks are written as one flat list, with i as the
                    // position across blocks. With 256 timestamps per block, the first timestamp
                    // of block 1 has i = 256, which starts a new line of 8 under a "// timestamp
                    // 256" marker.
                    for (var b = 0; b < nBlocks; b++)
                    {
                        var timestamps = blocksWithMatchingMsgId[b].NativeWfData.Timestamps;
                        for (var s = 0; s < timestamps.Length; s++)
                        {
                            var i = b * timestamps.Length + s;
                            if (i % 64 == 0)
                            {
                                writer.WriteLine();
                                writer.Write($"      // timestamp {i}");
                            }
                            if (i % 8 == 0)
                            {
                                writer.WriteLine();
                                writer.Write("      ");
                            }
                            writer.Write("{0,9}", timestamps[s]);
                            // Every value gets a comma except the last one of the last block,
                            // which keeps the C initializer well-formed.
                            if (s < timestamps.Length - 1 || b < nBlocks - 1)
                                writer.Write(", ");
                        }
                    }
                    writer.WriteLine();
                    writer.WriteLine("};");
                    writer.WriteLine("S16 WFDUMP_Samples[WFDUMP_NUM_CHANNELS][WFDUMP_NUM_SAMPLES] = {");
                    // Each channel becomes one brace-enclosed row built from that channel's
                    // samples across all blocks, with 16 values per line and a marker every 64.
                    for (var c = 0; c < nChannels; c++)
                    {
                        writer.WriteLine();
                        writer.WriteLine($"   // channel {c} {blocksWithMatchingMsgId[0].NativeWfData.ChannelDefs[c]}");
                        writer.WriteLine("   {");
                        writer.WriteLine();
                        for (var b = 0; b < nBlocks; b++)
                        {
                            var samples = blocksWithMatchingMsgId[b].NativeWfData.Samples[c];
                            for (var s = 0; s < samples.Length; s++)
                            {
                                var i = b * samples.Length + s;
                                if (i % 64 == 0)
                                {
                                    writer.WriteLine();
                                    writer.Write($"      // sample {i}");
                                }
                                if (i % 16 == 0)
                                {
                                    writer.WriteLine();
                                    writer.Write("      ");
                                }
                                writer.Write("{0,6}", samples[s]);
                                if (s < samples.Length - 1 || b < nBlocks - 1)
                                    writer.Write(", ");
                            }
                        }
                        writer.WriteLine();
                        // Only the last channel's closing brace leaves out the trailing comma.
                        if (c < nChannels - 1)
                            writer.WriteLine("   },");
                        else
                            writer.WriteLine("   }");
                    }
                    writer.WriteLine("};");
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a file write error, is logged and not rethrown. The
                // matching blocks have already been taken out of the pending list, so they are not
                // written later.
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Builds the path from the roaming application-data root, a folder named from the type
        /// name, and a file name with a zero-padded id and counter: PMU 7 with counter 1234 and
        /// extension c gives Pmu007_Wf0000001234.c under WaveformDump.
        /// </summary>
        private string GetSaveFileName(int id, uint counter, string ext)
        {
            var asmName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            var typeName = GetType().FullName;
            // The assembly name is used only when the type name contains no dot.
            var namespaceWithoutType = asmName;
            var parts = typeName.Split('.');
            // Folder name is the first two dotted parts of the type name, for example Obtarel.Pmu.
            if (parts.Length > 1)
                namespaceWithoutType = string.Join(".", parts.Take(2).ToArray());
            string path = PathHelper.AppDataRoamingPath + namespaceWithoutType +
                          $"\\WaveformDump\\Pmu{id:000}_Wf{counter:0000000000}.{ext}";
            PathHelper.EnsureFolderExistsForFile(path);
            return path;
        }

        /// <summary>
        /// Blocks consumed before this call are not kept, so it must run before the download's
        /// blocks arrive.
        /// </summary>
        internal void StartRequest(uint messageCounter)
        {
            _countersToDumpAsNative.Add(messageCounter);
        }
    }
}
