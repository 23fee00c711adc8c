/*
 * Starts one stand-in PMU (see Device.cs) that connects to the concentrator's device port:
 *   mono PmuDevice.exe port=<device port> [host=127.0.0.1] [pmu-id=1] [rate=10] [drop=0] [silent-after=0] [fw=48] [out=file.hex]
 * fw is the firmware build it reports (and whose message layouts it uses); out is where an uploaded
 * firmware goes as Intel HEX; rate is the live frames a second until the service asks for another; drop=N leaves every Nth
 * live packet out of the stream, for the service to ask for again; silent-after=N goes quiet after
 * N live packets on the first link, until the service's receive watchdog drops the link.
 * Or, as the device end of the config tool's direct link, waiting for the tool on a TCP port:
 *   mono PmuDevice.exe listen=<port> [pmu-id=1]
 */
using System;
using System.Linq;

namespace PmuDevice
{
    static class Program
    {
        static void Main(string[] args)
        {
            var options = args.Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            Func<string, string, string> get = (key, fallback) => options.ContainsKey(key) ? options[key] : fallback;
            if (!options.ContainsKey("port") && !options.ContainsKey("listen"))
            {
                Console.WriteLine("Usage: PmuDevice.exe port=<device port> [host=127.0.0.1] [pmu-id=1] [rate=10] [drop=0] [silent-after=0] [fw=48] [out=file.hex]");
                Console.WriteLine("   or: PmuDevice.exe listen=<port> [pmu-id=1]");
                return;
            }
            var device = new Device
            {
                Host = get("host", "127.0.0.1"),
                Port = int.Parse(get("port", get("listen", null))),
                Listening = options.ContainsKey("listen"),
                PmuId = int.Parse(get("pmu-id", "1")),
                Rate = Math.Max(1, Math.Min(Device.FramesPerSecond, int.Parse(get("rate", "10")))),
                Drop = int.Parse(get("drop", "0")),
                SilentAfter = int.Parse(get("silent-after", "0")),
                Build = int.Parse(get("fw", Device.FwBuild.ToString())),
                FirmwareFile = get("out", null)
            };
            device.Log = m => Console.WriteLine("{0:HH:mm:ss} PMU {1}: {2}", DateTime.Now, device.PmuId, m);
            if (device.Listening)
                Console.WriteLine("PMU {0} (firmware build {1}) waits for a direct link on port {2}", device.PmuId, device.Build, device.Port);
            else
                Console.WriteLine("PMU {0} (firmware build {1}) connects to {2}:{3}", device.PmuId, device.Build, device.Host, device.Port);
            device.Run();
        }
    }
}
