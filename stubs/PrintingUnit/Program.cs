/*
 * Starts one stand-in printing unit (see Unit.cs) and prints what it is asked to do:
 *   mono PrintingUnit.exe [serial=12345678] [address=127.0.0.1] [port=18099] [out=flash.bin]
 * address is the local address its answers are broadcast from; out receives the flash on PROGOK.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace PrintingUnit
{
    static class Program
    {
        static void Main(string[] args)
        {
            var options = args.Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            Func<string, string, string> get = (key, fallback) => options.ContainsKey(key) ? options[key] : fallback;
            var unit = new Unit(get("serial", "12345678"), IPAddress.Parse(get("address", "127.0.0.1")), int.Parse(get("port", "18099")))
            {
                OutFile = get("out", null)
            };
            unit.Message += m => Console.WriteLine("{0:HH:mm:ss} {1}", DateTime.Now, m);
            Console.WriteLine("Printing unit {0} on UDP port {1}, answering from {2}", unit.SerialNumber, get("port", "18099"), get("address", "127.0.0.1"));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
