/*
 * Plain stand-in for the simulator program (a host): publishes IPQSimulatedHandshake over .NET
 * remoting at tcp://127.0.0.1:<port>/IPQSimulatedHandshake (port 4242 unless given as the first
 * argument). The simulated device echoes every command it is sent back as its reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace ObtarelLcdRemoting
{
    /// <summary>
    /// Served as one singleton over a loopback TCP remoting channel: ExecuteCommand appends the
    /// command's bytes to a locked reply list, and ReadBuffer returns and clears them. The null
    /// lifetime service keeps the object from expiring.
    /// </summary>
    public class SimulatedHandshake : MarshalByRefObject, IPQSimulatedHandshake
    {
        private readonly List<byte> _replies = new List<byte>();

        public void ClearBuffers()
        {
            lock (_replies)
                _replies.Clear();
        }

        public SimulationData ReadBuffer()
        {
            lock (_replies)
            {
                var data = new SimulationData { Buffer = _replies.ToArray() };
                _replies.Clear();
                return data;
            }
        }

        public void ExecuteCommand(byte[] command)
        {
            lock (_replies)
                _replies.AddRange(command);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 4242;
            var properties = new Hashtable { ["port"] = port, ["bindTo"] = "127.0.0.1" };
            ChannelServices.RegisterChannel(new TcpServerChannel(properties, null), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(SimulatedHandshake), "IPQSimulatedHandshake", WellKnownObjectMode.Singleton);
            Console.WriteLine("Simulator listening on tcp://127.0.0.1:{0}/IPQSimulatedHandshake", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
