/*
 * Configures log4net and loads both settings sets before the service is created, and the log line
 * after Start reads Settings.Current. Main then blocks until SIGINT or SIGTERM arrives, stops the
 * service, and returns once Stop has finished.
 */
using log4net.Config;
using Mono.Unix;
using Mono.Unix.Native;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Obtarel.Pmu.Concentrator.Tests")]

namespace Obtarel.Pmu.Concentrator
{
    /// <summary>
    /// Runs the concentrator as a console service until Ctrl+C or SIGTERM, then stops it.
    /// </summary>
    public static class Program
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Program));

        public static void Main()
        {
            XmlConfigurator.Configure();
            Obtarel.Pmu.Data.Settings.Load();
            Settings.Load();

            var service = new ConcentratorService();
            service.Start();
            Log.Info("Concentrator started, devices connect to port " + Settings.Current.CommMonitor.DevicePort);

            // Blocks until one of the two signals is delivered. The returned index is ignored, so
            // both signals lead to the same shutdown.
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            Log.Info("Stopping");
            service.Stop();
            Log.Info("Stopped");
        }
    }
}
