/*
 * Starts one stand-in welding device (see Device.cs) and prints what it is asked to do:
 *   mono WeldDevice.exe [port=4250]
 * The FTDI driver stand-in (stubs/ftd2xx) connects to this port, given to it by FTD2XX_TCP_PORT.
 */
using System;
using System.Linq;
using System.Threading;

namespace WeldDevice
{
    static class Program
    {
        static void Main(string[] args)
        {
            var options = args.Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            var device = new Device(int.Parse(options.ContainsKey("port") ? options["port"] : "4250"));
            device.Log = Console.WriteLine;
            device.Start();
            Console.WriteLine("Weld device stand-in on 127.0.0.1:{0}, {1} records", device.Port, device.Records.Count);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
