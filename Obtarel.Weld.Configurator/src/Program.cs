/*
 * Starts the configurator as a single instance: Main hands a no-op splash cleanup to
 * RunApplication, which either creates the app or tells the user about the running one and
 * activates it. CreateNewInstance sets up logging, hooks both global exception handlers and runs
 * the parent form, then logs any threads still alive. Both handlers end in one dialog that can
 * close the application.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Obtarel.Weld.Configurator.Forms;
using Exception = System.Exception;
using Obtarel.Native;
using Obtarel.Threading;

namespace Obtarel.Weld.Configurator
{
    public static class Program
    {
        /// <summary>
        /// Set only in CreateNewInstance; the exception handlers and ExitWithError read it, so they
        /// rely on that having run first.
        /// </summary>
        private static ILog Log;

        [STAThread]
        // ReSharper disable once UnusedMember.Global
        public static void Main(string[] args)
        {
            // run configurator if no instance is already running
            RunApplication(args, () => { });
        }

        public static void RunApplication(string[] args, Action splasherCleanup)
        {
            // run configurator if no instance is already running:
            using (SingleAppInstance singe = new SingleAppInstance("Obtarel.Weld.Configurator.Instance.v1"))
            {
                // singe stays undisposed for the whole of CreateNewInstance, which blocks until
                // the main form closes.
                if (singe.NoOtherInstanceRunning)
                    CreateNewInstance(args, splasherCleanup);
                else
                {
                    MessageBox.Show("Another OBTARELWeld instance is already running. Please restore the other window." +
                            Environment.NewLine + Environment.NewLine + "If you don't see another active instance, it is possible that a faulting process still remained in memory from your previous session. " +
                            "If that is the case, please restart your machine or contact Contoso Electronics at support@vendor.example" + 
                            " for support information.", "Only one program instance is allowed to run", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    singe.ActivateOtherInstance();
                }
            }
        }

        private static void CreateNewInstance(string[] args, Action splasherCleanup)
        {
            // configure log4net
            log4net.Config.XmlConfigurator.Configure();
            Log = LogManager.GetLogger(typeof (Program));
            Log4NetExt.Info(Log, Application.ProductName, " v", Application.ProductVersion, "/", 
                SvnInfo.FullVersionPlatform, " started");

            // run application with global exception handling
            try
            {
                // set global exception handlers (if not death will be silent)
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                // Application.ThreadException covers exceptions on the UI thread; the AppDomain
                // handler covers other threads and forwards to the same code.
                Application.ThreadException += Application_ThreadException;

                Application.EnableVisualStyles();
                // Must be called before any window is created, so it precedes constructing
                // ParentForm.
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the parent form closes or Application.Exit is called; exceptions
                // from the ParentForm constructor, or others not routed to the handlers, land in
                // the catch below.
                Application.Run(new ParentForm(args, splasherCleanup));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                string newline = Environment.NewLine;

                MessageBox.Show("Unhandled exception." + newline + newline + "Error: " + ex.Message.ToString() +
                    newline + newline + "Stack: " + ex.ToString() + newline + newline +
                    newline + "Check the log file for details. Program will now close.", "Unhandled exception",
                               MessageBoxButtons.OK);
            }

            // check threads:
            var stillRunning = ThreadManager.GetAllActiveThreads(true);
            if (stillRunning.Length > 0)
            {
                Log.Warn("Some threads are still running: ");
                foreach (var t in stillRunning)
                {
                    Log.Warn("Thread still active: " + t);
                }
            }

            Log.Info("Application ended");
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject == null)
                return;

            var ex = e.ExceptionObject as Exception;
            // Exception objects go through the same log-and-ask path as UI-thread errors; any
            // other thrown object is only logged with its ToString text.
            if (ex != null)
            {
                Application_ThreadException(sender, new ThreadExceptionEventArgs(ex));
                return;
            }
            Log4NetExt.Error(Log, sender, e.ExceptionObject.ToString());
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The error is logged before the dialog, so it is recorded whether or not the user
            // chooses to close.
            Log.Error(e.Exception);
            // show user error:
            if (ShouldClose(e.Exception))
                ExitWithError(2);
        }

        private static bool ShouldClose(Exception ex)
        {
            // get exception msg:
            string msg = ex.Message;
            // Only one level of inner exception is shown; for example, an outer message A with
            // inner message B reads as A --> B.
            if (ex.InnerException != null)
                msg += " --> " + ex.InnerException.Message;

            // stack trace
            string st = ex.StackTrace;
            if (ex.InnerException != null)
                st = ex.InnerException.StackTrace + Environment.NewLine +
                     "----- end of inner exception stack -----" + Environment.NewLine + st;

            DialogResult a = MessageBox.Show(
                "Unhandled exception:\n\n" + msg + "\n\nStack trace:" + "\n" + st +
                "\n\nDo you want to close app?", "Exception", MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);

            // Yes, the default button, closes; No returns false and the application keeps running
            // after the error.
            return a == DialogResult.Yes;
        }

        private static void ExitWithError(int errNo)
        {
            Log.Warn("App ended");
            // Application.Exit closes the forms and lets Application.Run return, so
            // CreateNewInstance still performs its thread check and final log line.
            Application.Exit();
        }

    }
}
