/*
 * Entry point: configures log4net from the application config, reads the mode and hex file name
 * from the command line and runs the upload form. A missing or invalid mode stays Quiet; without a
 * file argument the first *.hex file returned for the current directory is used, otherwise the
 * name stays null. Startup exceptions are logged with their inner exception and shown in a message
 * box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using Obtarel.CommandLine;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.WinForms.Forms;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    static class Program
    {
        private static ILog Log;

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {		
            XmlConfigurator.Configure();
            Log = LogManager.GetLogger(typeof(Program));
            Log.Info("-----");
            Log4NetExt.Info(Log, Application.ProductName, " v", Application.ProductVersion, " started");

            try
            {
                var mode = ProgrammerMode.Quiet;
                string filename = null;

                try
                {
                    // A parser failure leaves mode Quiet and filename null.
                    var args2 = new ArgumentsParser(args);
                    // Caught on its own so a bad mode does not stop the file argument from being
                    // read.
                    try { mode = (args2["mode"]).ToEnum<ProgrammerMode>(true); }
                    catch { }
                    filename = args2["file"];
                }
                catch { }

                if (filename == null)
                {
                    try
                    {
                        var currentPath = Directory.GetCurrentDirectory();
                        // Indexing throws when no file matches; the catch leaves filename null.
                        filename = Directory.GetFiles(currentPath, "*.hex", SearchOption.TopDirectoryOnly)[0];
                    }
                    catch { }
                }
                
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Logs UI-thread exceptions, replacing the default Windows Forms error dialog.
                Application.ThreadException += Application_ThreadException;
                Application.Run(new PrintingUnitFirmwareUploadForm(mode, filename));
            }
            catch (Exception e)
            {
                Log.Error(e);
                if (e.InnerException != null)
                {
                    Log.Info("Inner exception:");
                    Log.Error(e.InnerException);
                }

                MessageBox.Show(e.Message + "\nStackTrace:\n" + e.StackTrace);
            }
            Log4NetExt.Info(Log, Application.ProductName, " v", Application.ProductVersion, " ended");
            Log.Info("-----");
        }

        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Log.Error(e.Exception);
            if (e.Exception.InnerException != null)
            {
                Log.Info("Inner exception:");
                Log.Error(e.Exception.InnerException);
            }
        }
    }
}
