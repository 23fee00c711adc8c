/*
 * Stand-in for the external C37.118 relay program between C37.118 devices and the concentrator's
 * C37.118 inputs (links in the C37linkConfig table). It waits for the concentrator on the link's
 * supervisor port (10000 + AlvedexPmuId for the first link) and, while it is connected, reads the
 * C37.118 source over TCP:
 *   mono C37118Relay.exe listen=<port> source=<host>:<port>
 * Each frame from the source goes to the concentrator wrapped as the concentrator reads it:
 * cookie EE 01, the wrapped length (2 bytes), the receive time as a Windows file time (8 bytes),
 * the frame, and a CRC-CCITT of all that (big-endian). Command frames from the concentrator go to
 * the source unchanged. Each relayed frame's type is written to the output.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace C37118Relay
{
    static class Program
    {
        static readonly string[] FrameTypes = { "data", "header", "CFG-1", "CFG-2", "command", "CFG-3" };

        static void Main(string[] args)
        {
            string listen = null, source = null;
            foreach (var arg in args)
            {
                if (arg.StartsWith("listen=")) listen = arg.Substring(7);
                if (arg.StartsWith("source=")) source = arg.Substring(7);
            }
            if (listen == null || source == null)
            {
                Console.WriteLine("Usage: C37118Relay.exe listen=<port> source=<host>:<port>");
                return;
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(listen));
            listener.Start();
            Console.WriteLine("Relay waits for the concentrator on port {0}, source {1}", listen, source);
            while (true)
            {
                using (var concentrator = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Concentrator connected");
                    try
                    {
                        Relay(concentrator.GetStream(), source);
                    }
                    catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                    {
                        Console.WriteLine("Link closed: " + e.Message);
                    }
                }
            }
        }

        static void Relay(NetworkStream concentrator, string source)
        {
            var hostPort = source.Split(':');
            using (var device = new TcpClient(hostPort[0], int.Parse(hostPort[1])))
            {
                var deviceStream = device.GetStream();
                Console.WriteLine("Source connected");
                // Commands from the concentrator go to the source as they come
                var commands = new Thread(() =>
                {
                    var buffer = new byte[4096];
                    try
                    {
                        int n;
                        while ((n = concentrator.Read(buffer, 0, buffer.Length)) > 0)
                            deviceStream.Write(buffer, 0, n);
                    }
                    catch (Exception) { }
                    device.Close();
                }) { IsBackground = true };
                commands.Start();

                while (true)
                {
                    var frame = ReadFrame(deviceStream);
                    var received = DateTime.UtcNow.ToFileTimeUtc();
                    var wrapped = new byte[frame.Length + 14];
                    wrapped[0] = 0xEE;
                    wrapped[1] = 0x01;
                    PutBigEndian(wrapped, 2, wrapped.Length, 2);
                    PutBigEndian(wrapped, 4, received, 8);
                    Array.Copy(frame, 0, wrapped, 12, frame.Length);
                    PutBigEndian(wrapped, wrapped.Length - 2, Crc(wrapped, wrapped.Length - 2), 2);
                    concentrator.Write(wrapped, 0, wrapped.Length);
                    int type = (frame[1] >> 4) & 7;
                    Console.WriteLine("{0:HH:mm:ss.fff} relayed {1} ({2} bytes)", DateTime.Now, type < FrameTypes.Length ? FrameTypes[type] : "type " + type, frame.Length);
                }
            }
        }

        /// <summary>
        /// One frame: SYNC (AA, type and version), FRAMESIZE (big-endian, the whole frame), the rest.
        /// </summary>
        static byte[] ReadFrame(Stream stream)
        {
            var head = new byte[4];
            do
                ReadExactly(stream, head, 0, 1);
            while (head[0] != 0xAA);
            ReadExactly(stream, head, 1, 3);
            int size = (head[2] << 8) | head[3];
            var frame = new byte[Math.Max(size, 4)];
            Array.Copy(head, frame, 4);
            ReadExactly(stream, frame, 4, frame.Length - 4);
            return frame;
        }

        static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = stream.Read(buffer, offset, count);
                if (n <= 0)
                    throw new IOException("source closed");
                offset += n;
                count -= n;
            }
        }

        static void PutBigEndian(byte[] buffer, int offset, long value, int length)
        {
            for (int i = length - 1; i >= 0; i--, value >>= 8)
                buffer[offset + i] = (byte)value;
        }

        /// <summary>
        /// CRC-CCITT as C37.118 uses it: polynomial 0x1021, start 0xFFFF.
        /// </summary>
        static int Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }
    }
}
