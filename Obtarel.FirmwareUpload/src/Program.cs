/*
 * Starts the upload tool by setting up log4net, reading the mode and firmware file from the
 * command line, falling back to a hex file in the working folder, and running the upload form.
 * Parsing and lookup failures are swallowed, so the form still opens with Quiet mode or a null
 * file name. An exception that escapes the form is logged with its inner exception and shown in a
 * message box.
 */
using System;
using System.Diagnostics;
using Obtarel.CommandLine;
using Obtarel.Extensions;
using log4net;
using log4net.Config;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace Obtarel.FirmwareUpload
{
    internal static class Program
    {
        private static ILog Log;

        [STAThread]
        private static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            Log = LogManager.GetLogger(typeof(Program));
            Log.Info(Application.ProductName, " v", Application.ProductVersion, " started");

            try
            {
                ProgrammerMode programmerMode = ProgrammerMode.Quiet;
                string fileName = null;
                try
                {
                    ArgumentsParser parser = new ArgumentsParser(args);
                    // If "mode" is missing or cannot be parsed, programmerMode stays Quiet, and
                    // "file" is still read.
                    try { programmerMode = parser["mode"].ToEnum<ProgrammerMode>(true); }
                    catch { }
                    fileName = parser["file"];
                }
                catch { }
                
                if (fileName == null)
                {
                    try
                    {
                        // With no hex files, indexing [0] throws and the empty catch leaves
                        // fileName null; with several, whichever the directory listing returns
                        // first is used.
                        fileName = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.hex", SearchOption.TopDirectoryOnly)[0];
                    }
                    catch { }
                }
                
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The handler is attached before Run, so UI-thread exceptions go to it and do not
                // reach the catch below.
                Application.ThreadException += Application_ThreadException;
                Application.Run(new FirmwareUploadForm(programmerMode, fileName));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (ex.InnerException != null)
                {
                    Log.Info("Inner exception:");
                    Log.Error(ex.InnerException);
                }
                MessageBox.Show(ex.Message + "\nStackTrace:\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Only logs the exception and any inner one; no message is shown to the user.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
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
