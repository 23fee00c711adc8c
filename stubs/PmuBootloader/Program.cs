/*
 * Starts the boot-loader stand-in (a host) on one end of a socat pty pair:
 *   PmuBootloader.exe <pty end, e.g. /dev/ttyUSB91> [file for the written pages, Intel HEX]
 * After each upload it writes the flash pages it holds to that file (received.hex by default),
 * so that they can be compared with the firmware file.
 */
using System;
using System.IO;
using System.Linq;

namespace PmuBootloader
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: PmuBootloader.exe <pty> [received.hex]");
                return;
            }
            var received = args.Length > 1 ? args[1] : "received.hex";
            using (var input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                var bootloader = new Bootloader(input, output);
                bootloader.Started += pages =>
                {
                    WriteHex(received, bootloader, pages);
                    Console.WriteLine("Pages written to {0}", received);
                };
                Console.WriteLine("Boot loader waits on {0}", args[0]);
                bootloader.Run();
            }
        }

        /// <summary>Intel HEX: an extended linear address record per 64 KiB, data in 16-byte records.</summary>
        private static void WriteHex(string file, Bootloader bootloader, System.Collections.Generic.List<uint> pages)
        {
            using (var writer = new StreamWriter(file))
            {
                uint upper = uint.MaxValue;
                foreach (var page in pages.Distinct().OrderBy(p => p))
                    for (var address = page; address < page + 256; address += 16)
                    {
                        if (address >> 16 != upper)
                        {
                            upper = address >> 16;
                            WriteRecord(writer, 0, 4, new[] { (byte) (upper >> 8), (byte) upper });
                        }
                        var data = Enumerable.Range(0, 16).Select(i => bootloader.Memory.TryGetValue(address + (uint) i, out var b) ? b : (byte) 0xFF).ToArray();
                        WriteRecord(writer, (ushort) address, 0, data);
                    }
                WriteRecord(writer, 0, 1, new byte[0]);
            }
        }

        private static void WriteRecord(TextWriter writer, ushort address, byte type, byte[] data)
        {
            var record = new[] { (byte) data.Length, (byte) (address >> 8), (byte) address, type }.Concat(data).ToArray();
            var checksum = (byte) -record.Sum(b => b);
            writer.WriteLine(":" + string.Concat(record.Select(b => b.ToString("X2"))) + checksum.ToString("X2"));
        }
    }
}
