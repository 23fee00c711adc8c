/*
 * Plain stand-in for the device's boot-loader chain (a host), the other side of 007's FlashLoader:
 * the ROM answers the wake-up byte and takes the first image (boot32c, ended by a quiet line), that
 * image takes loader1 (2016 bytes), and loader1 takes loader2 in blocks ('F') before 'r' runs it.
 * Loader2 erases ('X' internal, 'x' external) and writes 256-byte pages ('P' internal from
 * 0xC00000, 'p' external from 0x300000). 'C' returns the 16-bit sum of the bytes it holds at an
 * address (erased bytes read 0xFF), the same sum as Obtarel.Checksums.Checksum. Memory keeps what
 * was written; 'm' starts the firmware, ends the session and reports the pages. The device's
 * real timing, block geometry and code are not modelled. A byte stream that stops in the middle of
 * a command for 2 s, or a 0x00 between commands, starts a new session (the device restarted).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PmuBootloader
{
    public class Bootloader
    {
        public const uint InternalBase = 0xC00000, ExternalBase = 0x300000, ExternalEnd = 0x900000;
        private const int Loader1Length = 2016, QuietMs = 300, CommandTimeoutMs = 2000;

        private readonly Stream _input, _output;
        private readonly BlockingCollection<byte> _received = new BlockingCollection<byte>();

        /// <summary>What the device holds, by address: loader2 blocks and flash pages.</summary>
        public Dictionary<uint, byte> Memory { get; } = new Dictionary<uint, byte>();

        /// <summary>Raised after 'm' with the flash pages written in that session.</summary>
        public event Action<List<uint>> Started;

        private sealed class Restart : Exception
        {
            public bool WokenUp;
        }

        /// <summary>Two streams over the one line: a FileStream is not safe to read and write at once.</summary>
        public Bootloader(Stream input, Stream output)
        {
            _input = input;
            _output = output;
        }

        /// <summary>Reads the port on a background thread and answers forever.</summary>
        public void Run()
        {
            new Thread(() =>
            {
                var buffer = new byte[4096];
                int n;
                try
                {
                    while ((n = _input.Read(buffer, 0, buffer.Length)) > 0)
                        for (var i = 0; i < n; i++)
                            _received.Add(buffer[i]);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
                _received.CompleteAdding();
            }) { IsBackground = true, Name = "PmuBootloader.Read" }.Start();
            var wokenUp = false;
            while (!_received.IsCompleted)
            {
                try
                {
                    Session(wokenUp);
                    wokenUp = false;
                }
                catch (Restart restart)
                {
                    Console.WriteLine("Session broken off, the device restarts");
                    wokenUp = restart.WokenUp;
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        }

        private void Session(bool wokenUp)
        {
            var written = new List<uint>();
            if (!wokenUp)
                Expect(0x00, Timeout.Infinite);
            Reply(0xD5);
            ReadByte(Timeout.Infinite);
            var boot32Length = 1;
            while (ReadByte(QuietMs) >= 0)
                boot32Length++;
            Console.WriteLine("Woken up, took boot32c ({0} bytes)", boot32Length);
            Reply(0x11);
            for (var i = 0; i < Loader1Length; i++)
                ReadByte(i == 0 ? Timeout.Infinite : CommandTimeoutMs);
            Console.WriteLine("Took loader1 ({0} bytes)", Loader1Length);
            Reply(0x22);
            var version = 1;
            while (true)
            {
                var command = ReadByte(Timeout.Infinite);
                switch ((char) command)
                {
                    case '\0':
                        throw new Restart { WokenUp = true };
                    case 'S':
                        Reply('s');
                        break;
                    case 'V':
                        Reply((byte) ('0' + version));
                        break;
                    case 'r':
                        Console.WriteLine("Running loader2");
                        version = 2;
                        Reply('2');
                        break;
                    case 'F':
                        var address = ReadUInt(4);
                        Store(address, ReadUInt(2) * 2);
                        Reply('k');
                        break;
                    case 'C':
                        address = ReadUInt(4);
                        var length = ReadUInt(2) * 2;
                        uint sum = 0;
                        for (var a = address; a < address + length; a++)
                            sum += Memory.TryGetValue(a, out var value) ? value : (byte) 0xFF;
                        Reply((byte) sum, (byte) (sum >> 8));
                        break;
                    case 'X':
                        ReadByte(CommandTimeoutMs);
                        Erase(InternalBase, uint.MaxValue);
                        Reply('O');
                        break;
                    case 'x':
                        ReadUInt(2);
                        Erase(ExternalBase, ExternalEnd);
                        Reply('O');
                        break;
                    case 'P':
                    case 'p':
                        var page = (command == 'P' ? InternalBase : ExternalBase) + ReadUInt(2) * 256;
                        Store(page, 256);
                        written.Add(page);
                        Reply('O');
                        break;
                    case 'm':
                        Console.WriteLine("Firmware started after {0} pages", written.Count);
                        Started?.Invoke(written);
                        return;
                    default:
                        Console.WriteLine("Unknown command 0x{0:X2}, ignored", command);
                        break;
                }
            }
        }

        private void Store(uint address, uint length)
        {
            for (uint i = 0; i < length; i++)
                Memory[address + i] = (byte) ReadByte(CommandTimeoutMs);
        }

        private void Erase(uint from, uint to)
        {
            foreach (var address in Memory.Keys.Where(a => a >= from && a < to).ToList())
                Memory.Remove(address);
        }

        private uint ReadUInt(int bytes)
        {
            uint value = 0;
            for (var i = 0; i < bytes; i++)
                value |= (uint) ReadByte(CommandTimeoutMs) << (8 * i);
            return value;
        }

        private void Expect(byte expected, int timeoutMs)
        {
            while (ReadByte(timeoutMs) != expected)
            {
            }
        }

        /// <summary>
        /// The next byte, or -1 when none came in time; inside a command (2 s) a silent line
        /// means the host has gone, so the session starts again.
        /// </summary>
        private int ReadByte(int timeoutMs)
        {
            if (_received.TryTake(out var b, timeoutMs))
                return b;
            if (timeoutMs == CommandTimeoutMs)
                throw new Restart();
            if (_received.IsCompleted)
                throw new InvalidOperationException("The port has closed");
            return -1;
        }

        private void Reply(params byte[] bytes)
        {
            _output.Write(bytes, 0, bytes.Length);
            _output.Flush();
        }

        private void Reply(char c)
        {
            Reply((byte) c);
        }
    }
}
