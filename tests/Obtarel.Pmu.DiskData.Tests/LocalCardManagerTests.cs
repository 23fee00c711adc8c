/*
 * Builds a small SD-card image on disk out of version 2 data packets and checks how the card's
 * frames are grouped into counter ranges and read back. CreateImage writes a checksummed header
 * block and one packet per counter into a temp file. SdFile reads that file into a LocalCardInfo,
 * which the first test registers in the shared Settings so that LocalCardManager can serve packets
 * by time and by counter. CreatePacket shifts the time of counters from 104 onward, so the eight
 * counters 100 to 107 fall into two ranges. Each test deletes its image in a finally block, and
 * the first test also removes the registered card from Settings there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Pmu.Entities;
using Xunit;

namespace Obtarel.Pmu.DiskData.Tests
{
    public class LocalCardManagerTests
    {
        private const ushort PmuId = 7;
        private const ushort FwBuild = 695;
        /// <summary>
        /// Sixteen frame slots; with the header slot the image is 17 * 512 = 8704 bytes.
        /// </summary>
        private const uint Capacity = 16;
        private const int SlotSize = 512;
        /// <summary>
        /// Counters 100 to 107 fit in the 16 slots without wrapping: 100 % 16 + 1 = 5, up to 107 %
        /// 16 + 1 = 12.
        /// </summary>
        private const uint FirstCounter = 100;
        private const uint LastCounter = 107;
        private const uint UnixStart = 1600000000;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// One version 2 data packet of two frames with four voltage phasors, little-endian,
        /// CRC-CCITT at the end. Counters from 104 on jump an hour ahead.
        /// </summary>
        private static byte[] CreatePacket(uint counter)
        {
            var data = new List<byte> { 0xCC, 0x01 };
            LittleEndian.AppendBytes(PmuId, data);
            // The low byte 2 matches the two frames written below, as in the parser tests, which
            // build this word as 0x0700 | frame count.
            LittleEndian.AppendBytes((ushort)0x0702, data);
            LittleEndian.AppendBytes(counter, data);
            LittleEndian.AppendBytes(0u, data);
            // The header time is in whole Unix seconds. Counter 103 gives 1600000103 and counter
            // 104 gives 1600003704, a jump of 3601 s.
            LittleEndian.AppendBytes(UnixTime(counter), data);
            LittleEndian.AppendBytes((ushort)4, data);
            data.AddRange(new byte[] { 1, 0, 0, 0, 1, 0, 0, 0 });
            data.AddRange(new byte[] { 0x10, 0x00, 0x00, 0x30, 0x02, 0x00, 0x00, 0x00 });
            for (var f = 0; f < 2; f++)
            {
                LittleEndian.AppendBytes((ushort)0, data);
                // The last value of each frame is the counter cast to short, so packets of
                // different counters differ in their data.
                foreach (var value in new short[] { 23000, -100, 0, 23010, -23020, 5, 12, (short)counter })
                    LittleEndian.AppendBytes(value, data);
                LittleEndian.AppendBytes((short)f, data);
            }
            // The CRC covers every byte before it and is appended little-endian, so the 76-byte
            // body becomes a 78-byte packet that fits well inside one 512-byte slot.
            var bytes = data.ToArray();
            LittleEndian.AppendBytes(CrcCCITT.Calculate(bytes, 0, bytes.Length), data);
            return data.ToArray();
        }

        /// <summary>
        /// Counters from 104 on get an extra 3600 s, which opens the time gap that splits the card
        /// into two ranges.
        /// </summary>
        private static uint UnixTime(uint counter) => UnixStart + counter + (counter >= 104 ? 3600u : 0u);

        private static DateTime Time(uint counter) => Epoch.AddSeconds(UnixTime(counter));

        /// <summary>
        /// A card image: the header block in slot 0, the frame of counter c in slot c % capacity + 1,
        /// but for the missing counters, whose slots stay empty.
        /// </summary>
        private static string CreateImage(params uint[] missing)
        {
            var image = new byte[(Capacity + 1) * SlotSize];
            // The header is 456 zero bytes with fields written at fixed offsets. The 2-byte CRC
            // appended below brings it to 458 bytes, which fits inside slot 0.
            var header = new List<byte>(new byte[456]);
            void Put(int offset, byte[] value) { for (var i = 0; i < value.Length; i++) header[offset + i] = value[i]; }
            Put(184, BitConverter.GetBytes(PmuId));
            // The last counter is stored before the first one, at 248 and 252.
            Put(248, BitConverter.GetBytes(LastCounter));
            Put(252, BitConverter.GetBytes(FirstCounter));
            Put(309, new byte[] { 1 });
            Put(328, BitConverter.GetBytes(FwBuild));
            Put(452, BitConverter.GetBytes(Capacity));
            LittleEndian.AppendBytes(CrcCCITT.Calculate(header.ToArray(), 0, header.Count), header);
            header.CopyTo(image);
            // Counter 100 lands at offset (100 % 16 + 1) * 512 = 2560. A missing counter leaves
            // its 512 bytes zero.
            for (var counter = FirstCounter; counter <= LastCounter; counter++)
                if (!missing.Contains(counter))
                    CreatePacket(counter).CopyTo(image, (counter % Capacity + 1) * SlotSize);
            // A fresh name per call keeps repeated or parallel runs from sharing an image.
            var path = Path.Combine(Path.GetTempPath(), "sdcard-" + Guid.NewGuid() + ".bin");
            File.WriteAllBytes(path, image);
            return path;
        }

        [Fact]
        public void RegisteredCardIsReadBackByTimeAndByCounter()
        {
            var path = CreateImage();
            try
            {
                // CardInfo is taken out inside the using block, so the SdFile is disposed before
                // the card is registered and read through the manager.
                LocalCardInfo info;
                using (var file = new SdFile(path))
                    info = file.CardInfo;

                Assert.Equal(PmuId, info.PmuID);
                // The 3601 s jump between 103 and 104 breaks the card into (100, 103) and (104,
                // 107).
                Assert.Equal(new[] { (FirstCounter, 103u), (104u, LastCounter) }, info.Ranges.Select(r => (r.Counter.Start, r.Counter.End)));
                Assert.Equal(Time(FirstCounter), info.Ranges[0].Time.Start);

                var manager = LocalCardManager.Instance;
                // Registered in the settings file, which the manager reloads when it changes.
                Settings.Current.LocalCards.Add(info);
                Settings.Save();
                var card = manager.GetLocalCardSingletonForPmu(PmuId);

                Assert.True(card.ContainsData);
                // Both ends of the time range count, so 105 to 106 yields the single range (105,
                // 106).
                var ranges = card.GetAvailableRangesByTime(new Range<DateTime>(Time(105), Time(106))).ToList();
                Assert.Equal(new[] { (105u, 106u) }, ranges.Select(r => (r.Counter.Start, r.Counter.End)));

                // Times 101 and 102 give exactly those two packets, so the time bounds are
                // inclusive.
                var byTime = card.GetPacketsByTime(new Range<DateTime>(Time(101), Time(102)), new Fps(50)).ToList();
                Assert.Equal(new[] { 101L, 102L }, byTime.Select(p => p.Timestamp.MessageCounter));
                Assert.All(byTime, p => Assert.Equal(PmuId, p.PmuId));

                // The counter range 102 to 105 spans both time ranges, and the packets come back
                // in counter order across the gap.
                var byCounter = card.GetPacketsByCounter(new Range<uint>(102, 105), new Fps(50)).ToList();
                Assert.Equal(new[] { 102L, 103L, 104L, 105L }, byCounter.Select(p => p.Timestamp.MessageCounter));
                // Counter 105 is past the jump, so its time is 1600003705 s after the epoch.
                Assert.Equal(Time(105).Ticks, byCounter.Last().Timestamp.ReportedTicks);
                Assert.Equal(2, byCounter.Last().DataFrames.Length);
                // Every packet read from the card carries both DataOnDisk and DataOnSd.
                Assert.All(byCounter, p => Assert.Equal(PacketStatus.DataOnDisk | PacketStatus.DataOnSd, p.Status));
            }
            finally
            {
                // Removing the card and saving again keeps the entry for PMU 7 out of the settings
                // that later tests load.
                Settings.Current.LocalCards.RemoveAll(c => c.PmuID == PmuId);
                Settings.Save();
                File.Delete(path);
            }
        }

        [Fact]
        public void AFrameAloneAtTheLastCounterAfterAGapIsARangeOfItsOwn()
        {
            // The first case keeps 100 to 103 and 107; the second keeps only 107. In both, the
            // frame at the last counter sits alone after a gap and must form the range (107, 107).
            foreach (var missing in new[] { new uint[] { 104, 105, 106 }, new uint[] { 100, 101, 102, 103, 104, 105, 106 } })
            {
                var path = CreateImage(missing);
                try
                {
                    using (var file = new SdFile(path))
                        Assert.Contains((LastCounter, LastCounter), file.CardInfo.Ranges.Select(r => (r.Counter.Start, r.Counter.End)));
                }
                finally
                {
                    File.Delete(path);
                }
            }
        }
    }
}
