/*
 * Runs the console's MessageClient and the concentrator's MessageServer against each other on a
 * loopback port picked fresh for each test, and also writes hand-built WM01 frames straight to a
 * server socket. Messages cross through each side's Dispatcher. Receive hooks a BlockingCollection
 * onto a dispatcher, and Take waits on it for up to the shared 10 s timeout, so a message that
 * never arrives fails the test instead of hanging it. The tests cover a command and a real-time
 * state crossing in each direction, frames with a bad CRC being dropped, and the client
 * reconnecting to a replacement server.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Obtarel.Checksums;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using ProtoBuf;
using Xunit;

namespace Obtarel.Pmu.Remoting.Tests
{
    /// <summary>
    /// The console's MessageClient and the concentrator's MessageServer on loopback, through the
    /// WM01 framing and the protobuf registration of the messages.
    /// </summary>
    public class MessagingTests
    {
        private const int Timeout = 10000;

        /// <summary>
        /// Binding to port 0 lets the system choose a free port; its number is read back and the
        /// listener released, so the server in the test can take that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static BlockingCollection<T> Receive<T>(Dispatch.MessageDispatcher dispatcher) where T : IInterProcMessage
        {
            var received = new BlockingCollection<T>();
            dispatcher.AddConsumer(DelegateConsumer.From<T>(received.Add));
            return received;
        }

        private static T Take<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out var item, Timeout), typeof(T).Name + " did not arrive in time");
            return item;
        }

        /// <summary> A WM01 frame as the concentrator's peer writes it: cookie, counter, length, header CRC, payload, CRC. </summary>
        private static byte[] Frame(IInterProcMessage message)
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, new InterProcMsgWrapper { Message = message });
            var payload = stream.ToArray();
            // Twelve bytes of overhead surround the payload. The length fills bytes 5 to 7, lowest
            // byte first, so a 300-byte payload is written as 0x2C, 0x01, 0x00 in a 312-byte
            // frame.
            var frame = new byte[12 + payload.Length];
            "WM01".Select(c => (byte)c).ToArray().CopyTo(frame, 0);
            frame[4] = 1;
            frame[5] = (byte)payload.Length;
            frame[6] = (byte)(payload.Length >> 8);
            frame[7] = (byte)(payload.Length >> 16);
            // The header CRC covers bytes 0 to 7 only, so a damaged length can be refused before
            // its payload is awaited. It is stored low byte first, like the trailing CRC below,
            // which covers everything before it.
            var headerCrc = CrcCCITT.Calculate(frame, 0, 8);
            frame[8] = (byte)headerCrc;
            frame[9] = (byte)(headerCrc >> 8);
            payload.CopyTo(frame, 10);
            var crc = CrcCCITT.Calculate(frame, 0, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        [Fact]
        public void ClientAndServerExchangeUserCommandsAndRealTimeState()
        {
            var port = FreePort();
            using (var server = new MessageServer("test", port))
            using (var client = new MessageClient("127.0.0.1", port))
            {
                // The consumers are added before client.Start, because the server's info message
                // comes as soon as the link is up and is the first thing awaited.
                var commands = Receive<UserCommandDTO>(server.Dispatcher);
                var infos = Receive<MessageServerInfoDTO>(client.Dispatcher);
                var states = Receive<RealTimeState>(client.Dispatcher);
                client.Start();

                Assert.Equal("ALVEDEX-PDC", Take(infos).Info);
                Assert.True(SpinWait.SpinUntil(() => client.IsConnected, Timeout));

                // the console's remote config status poll, under the name the console gives it
                client.Dispatcher.Dispatch(new UserCommandDTO(7, new DeviceConfigTxRxUserCommand("StatusPoll", 7, DeviceCfgCommandType.StatusReq)));
                // The server sees PMU id 7 and the type QueryReadStatus, although the client built
                // the command with StatusReq.
                var command = Take(commands);
                Assert.Equal(7, command.PmuId);
                Assert.Equal(DeviceCfgCommandType.QueryReadStatus, Assert.IsType<DeviceConfigTxRxUserCommand>(command.Command).Type);

                server.Dispatcher.Dispatch(new RealTimeState(new[] { new StatusData { DeviceId = 3, DeviceName = "PMU 3" } }));
                var status = Assert.Single(Take(states).Statuses);
                Assert.Equal(3, status.DeviceId);
                Assert.Equal("PMU 3", status.DeviceName);
            }
        }

        [Fact]
        public void FramesWithABadCrcAreDroppedAndTheLinkGoesOn()
        {
            var port = FreePort();
            using (var server = new MessageServer("test", port))
            using (var peer = new TcpClient())
            {
                var commands = Receive<UserCommandDTO>(server.Dispatcher);
                peer.Connect(IPAddress.Loopback, port);
                var stream = peer.GetStream();
                stream.ReadTimeout = Timeout;
                Assert.True(stream.Read(new byte[1], 0, 1) > 0); // the server's info message: the link is up

                var badHeader = Frame(new UserCommandDTO(1, new RequestHelloUserCommand()));
                badHeader[7] ^= 0xFF; // a length the header CRC must refuse, or the parser waits for 16 MB
                var badPayload = Frame(new UserCommandDTO(2, new RequestHelloUserCommand()));
                badPayload[badPayload.Length - 1] ^= 0xFF;
                var good = Frame(new UserCommandDTO(3, new RequestHelloUserCommand()));
                // All three frames go out in one write, so the server must reject two frames in a
                // row and still read the good one behind them.
                var all = badHeader.Concat(badPayload).Concat(good).ToArray();
                stream.Write(all, 0, all.Length);

                // Only PMU id 3 arrives, and nothing more within half a second, so both damaged
                // frames were dropped and the link stayed usable.
                Assert.Equal(3, Take(commands).PmuId);
                Assert.False(commands.TryTake(out _, 500));
            }
        }

        [Fact]
        public void ClientReconnectsAndKeepsReceivingAfterTheServerRestarts()
        {
            var port = FreePort();
            using (var client = new MessageClient("127.0.0.1", port))
            {
                var infos = Receive<MessageServerInfoDTO>(client.Dispatcher);
                var disconnected = new BlockingCollection<MessageClient>();
                client.Disconnected += disconnected.Add;
                client.Start();
                using (new MessageServer("first", port))
                    Take(infos);
                // Disposing the first server must raise Disconnected before the second server
                // opens the same port.
                Take(disconnected);

                using (new MessageServer("second", port))
                    Assert.Equal("ALVEDEX-PDC", Take(infos).Info);
            }
        }
    }
}
