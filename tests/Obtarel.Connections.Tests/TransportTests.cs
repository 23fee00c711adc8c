/*
 * Integration tests that send bytes through each transport and read them at the other end: serial
 * ports over a socat pty pair, TCP server and client ports, UDP server and client ports, and a
 * remoting port. Two further tests check the instance registries of the broadcast listener and the
 * socket-args pool. The helpers share one pattern: handlers are attached to provider and port
 * events before anything can raise them, the events feed blocking collections, and Take waits on
 * those with the one timeout, so a test fails instead of hanging.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using System.Threading;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.UdpBroadcast;
using Xunit;

namespace Obtarel.Connections.Tests
{
    /// <summary>
    /// Bytes written through one end of each transport arrive at the other end, under Mono on this
    /// machine: serial over a socat pty pair, TCP and UDP on the loopback addresses.
    /// </summary>
    public class TransportTests
    {
        /// <summary>
        /// Milliseconds; bounds every wait here: taking an item, polling for the pty links, waiting
        /// for a close, and the peer sockets' receive timeout.
        /// </summary>
        private const int Timeout = 10000;

        private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        private static T Take<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out var item, Timeout), "nothing arrived in time");
            return item;
        }

        /// <summary> Collects what the port receives; the function returns the next n bytes as text. </summary>
        private static Func<int, string> Receive(INotifyPort port)
        {
            // Bytes are queued one by one, so a reply split across several receive events, say
            // "pi" then "ng", is still read back whole by a call with count 4; each byte may wait
            // the full timeout.
            var received = new BlockingCollection<byte>();
            port.NewDataReceived += (sender, e) => { foreach (var b in e.Buffer) received.Add(b); };
            return count =>
            {
                var bytes = new byte[count];
                for (var i = 0; i < count; i++)
                    bytes[i] = Take(received);
                return Encoding.ASCII.GetString(bytes);
            };
        }

        private static BlockingCollection<INotifyPort> Start(IPortProvider provider)
        {
            var ports = new BlockingCollection<INotifyPort>();
            // The handler is attached before Start so that a port announced while Start runs is
            // not missed.
            provider.NewPortAvailable += (source, port) => ports.Add(port);
            provider.Start();
            return ports;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the code
            // under test can bind that number.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SerialProviderFindsALinkedPtyAndCarriesBytesBothWays()
        {
            const string name = "/dev/ttyUSB96", peerName = "/dev/ttyUSB97";
            // socat links two raw pseudo-terminals under the given names, with echo off so each
            // side reads only what the other wrote.
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={name} pty,raw,echo=0,link={peerName}") { UseShellExecute = false });
            try
            {
                var started = Stopwatch.StartNew();
                // The links appear only after socat has started, so this polls every 20 ms until
                // both exist or the timeout passes.
                while (!(File.Exists(name) && File.Exists(peerName)) && started.ElapsedMilliseconds < Timeout)
                    Thread.Sleep(20);

                using (var provider = PortProviderFactory.GetPortProvider(PortType.Serial, name, "115200"))
                using (var peer = new Ports.Serial.Port(new Ports.Serial.Configuration { PortName = peerName }))
                {
                    // The provider announces a port for the named device, while the peer end is
                    // opened directly as a plain serial port.
                    var port = Take(Start(provider));
                    peer.Open();
                    var portReceived = Receive(port);
                    var peerReceived = Receive(peer);

                    port.WriteData(Ascii("AT\r"));
                    Assert.Equal("AT\r", peerReceived(3));
                    peer.WriteData(Ascii("OK\r"));
                    Assert.Equal("OK\r", portReceived(3));
                }
            }
            finally
            {
                // socat is stopped and its links removed even when an assertion failed.
                socat.Kill();
                socat.WaitForExit();
                File.Delete(name);
                File.Delete(peerName);
            }
        }

        /// <summary> Runs the test with a TCP server port and the client port connected to it. </summary>
        private static void WithTcpPair(Action<INotifyPort, INotifyPort> test)
        {
            var portNumber = FreePort();
            using (var server = PortProviderFactory.GetPortProvider(PortType.TcpServer, portNumber))
            using (var client = PortProviderFactory.GetPortProvider(PortType.TcpClient, "127.0.0.1:" + portNumber))
            {
                // The server is started before the client so the client has a listener to connect
                // to; the accepted server port is taken only after the client's port is announced.
                var serverPorts = Start(server);
                var clientPort = Take(Start(client));
                test(Take(serverPorts), clientPort);
            }
        }

        private static void AssertClosedBy(INotifyPort port, Action close)
        {
            // The handler is attached before close runs, so a PortClosed raised during that call
            // is still seen.
            var closed = new ManualResetEventSlim();
            port.PortClosed += (sender, e) => closed.Set();
            close();
            Assert.True(closed.Wait(Timeout), "the port did not report its closed peer");
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void TcpClientAndServerPortsCarryBytesAndAClosedClientClosesTheServerPort()
        {
            WithTcpPair((serverPort, clientPort) =>
            {
                var serverReceived = Receive(serverPort);
                var clientReceived = Receive(clientPort);

                clientPort.WriteData(Ascii("ping"));
                Assert.Equal("ping", serverReceived(4));
                serverPort.WriteData(Ascii("pong"));
                Assert.Equal("pong", clientReceived(4));

                AssertClosedBy(serverPort, clientPort.Close);
            });
        }

        [Fact]
        public void AClosedServerPortClosesTheTcpClientPort()
        {
            WithTcpPair((serverPort, clientPort) => AssertClosedBy(clientPort, serverPort.Close));
        }

        [Fact]
        public void UdpServerPortAnswersThePeerThatSentToIt()
        {
            var portNumber = FreePort();
            using (var provider = PortProviderFactory.GetPortProvider(PortType.UdpServer, "127.0.0.1:" + portNumber))
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Assigned inside the announcement handler; a Receive attached only after Take
                // could miss "hello".
                Func<int, string> received = null;
                var ports = new BlockingCollection<INotifyPort>();
                // The first datagram is handed on right after the port is announced.
                provider.NewPortAvailable += (source, port) => { received = Receive(port); ports.Add(port); };
                provider.Start();

                // The datagram is sent before the test waits for an announced port.
                peer.Send(Ascii("hello"), 5, new IPEndPoint(IPAddress.Loopback, portNumber));
                var serverPort = Take(ports);
                Assert.Equal("hello", received(5));

                serverPort.WriteData(Ascii("world"));
                peer.Client.ReceiveTimeout = Timeout;
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("world", Encoding.ASCII.GetString(peer.Receive(ref from)));
                // The reply comes from the server's own port number, so it left through the socket
                // the peer sent to.
                Assert.Equal(portNumber, from.Port);
            }
        }

        [Fact]
        public void UdpClientPortTalksToADeviceOnTheSamePortNumber()
        {
            // The device sits on 127.0.0.2; the client's socket takes the same port on 127.0.0.1.
            var portNumber = FreePort();
            var device = new IPEndPoint(IPAddress.Parse("127.0.0.2"), portNumber);
            using (var peer = new UdpClient(device))
            using (var provider = PortProviderFactory.GetPortProvider(PortType.UdpClient, device.ToString()))
            {
                var port = Take(Start(provider));
                var received = Receive(port);

                port.WriteData(Ascii("request"));
                peer.Client.ReceiveTimeout = Timeout;
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("request", Encoding.ASCII.GetString(peer.Receive(ref from)));

                // The answer goes back to the endpoint the request came from, which is the client
                // port's socket.
                peer.Send(Ascii("answer"), 6, from);
                Assert.Equal("answer", received(6));
            }
        }

        [Fact]
        public void RemotingPortExchangesBytesWithTheSimulator()
        {
            var portNumber = FreePort();
            // The simulator object is served as a singleton under that URI on a TCP channel bound
            // to loopback; the test expects ReadData to return the bytes just written.
            var channel = new TcpServerChannel(new Hashtable { ["name"] = "simulator", ["port"] = portNumber, ["bindTo"] = "127.0.0.1" }, null);
            ChannelServices.RegisterChannel(channel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ObtarelLcdRemoting.SimulatedHandshake), "IPQSimulatedHandshake", WellKnownObjectMode.Singleton);
            try
            {
                var port = new Ports.Remoting.Port(new Ports.Remoting.Configuration { PortNumber = portNumber });
                port.Open();
                Assert.True(port.IsOpen);
                port.WriteData(Ascii("status"));
                Assert.Equal("status", Encoding.ASCII.GetString(port.ReadData()));
                port.Close();
            }
            finally
            {
                // Unregistering releases the listening port and the channel name, since a second
                // registration under the same name is refused.
                ChannelServices.UnregisterChannel(channel);
            }
        }

        [Fact]
        public void ABroadcastListenerIsFoundUnderItsNewPortNumber()
        {
            var oldPort = FreePort();
            var newPort = FreePort();
            var listener = UdpBroadcastListener.GetInstance(oldPort);
            // Changing the number re-keys the instance: it is then found under the new number,
            // while the old number yields a new instance.
            listener.PortNumber = newPort;
            var atOldPort = UdpBroadcastListener.GetInstance(oldPort);
            try
            {
                Assert.Same(listener, UdpBroadcastListener.GetInstance(newPort));
                Assert.NotSame(listener, atOldPort);
            }
            finally
            {
                // Both instances are disposed, including the one made under the old number.
                listener.Dispose();
                atOldPort.Dispose();
            }
        }

        [Fact]
        public void ADisposedSocketArgsPoolIsReplacedByTheNextGetInstance()
        {
            // The pool type is reached by reflection from its full name, and GetInstance is called
            // with the same argument both times.
            var poolType = typeof(PortProviderFactory).Assembly.GetType("Obtarel.Connections.Ports.TcpServer.SAEAPool");
            Func<object> getInstance = () => poolType.GetMethod("GetInstance").Invoke(null, new object[] { 777 });
            var disposed = getInstance();
            ((IDisposable)disposed).Dispose();
            var pool = getInstance();
            Assert.NotSame(disposed, pool);
            // The replacement pool still hands out SocketAsyncEventArgs from Pop.
            Assert.IsType<SocketAsyncEventArgs>(poolType.GetMethod("Pop").Invoke(pool, null));
        }
    }
}
