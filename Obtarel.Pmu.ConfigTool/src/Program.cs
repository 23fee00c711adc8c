using System;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Obtarel.Core;

namespace Obtarel.Pmu.ConfigTool
{
    internal static class Program
    {
        /// <summary>
        /// Log object.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Any exception thrown here, including one from Settings.Load before the handlers are
            // attached, is logged and offered to the user, who may close with exit code 1.
            try
            {
                // Logging is configured first so the start line and any later error reach the
                // configured appenders.
                log4net.Config.XmlConfigurator.Configure();

                Log4NetExt.Info(Log, "App started: ", GetAppName());

                // Settings are loaded before the main form is created so the form starts from the
                // stored values.
                Settings.Load(true);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Both handlers are attached before Application.Run so that errors on the UI
                // thread and on other threads are logged and shown.
                Application.ThreadException += Application_ThreadException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                Application.Run(new ConfigToolForm());
                // Only reached after the main window closes normally; exiting through
                // ExitWithError skips this save.
                Settings.Save();

                Log4NetExt.Info(Log, "App ended: ", GetAppName());
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (ShouldClose(ex))
                {
                    // Code 1 marks a failure during start-up or shutdown, as opposed to code 2
                    // from the event handlers.
                    ExitWithError(1);
                }
            }
        }

        /// <summary>
        /// #6788: Exit with error code in case of unknown error
        /// </summary>
        /// <param name="errNo">The err no.</param>
        private static void ExitWithError(int errNo)
        {
            Log4NetExt.Warn(Log, "App ended: ", GetAppName());
            // Environment.Exit ends the process at once, so code after the caller does not run.
            Environment.Exit(errNo);
        }

        /// <summary>
        /// Gets the application name.
        /// </summary>
        /// <returns></returns>
        private static string GetAppName()
        {
            return Application.ProductName + " v" + Application.ProductVersion +
                   " SVNINFO: " + SvnInfo.FullVersionPlatform;
        }

        /// <summary>
        /// Handles the UnhandledException event of the CurrentDomain control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="UnhandledExceptionEventArgs" /> instance containing the event data.</param>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject == null)
            {
                // With no exception object there is nothing to log or show.
                return;
            }

            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                // Exception objects share the thread handler so the user gets the same dialog and
                // choice.
                Application_ThreadException(sender, new ThreadExceptionEventArgs(ex));
            }
            else
            {
                // A thrown object that is not an Exception is only logged, without asking the
                // user.
                Log4NetExt.Error(Log, new object[] { sender, e.ExceptionObject.ToString() });
            }
        }        

        /// <summary>
        /// Handles the ThreadException event of the Application control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ThreadExceptionEventArgs"/> instance containing the event data.</param>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Log.Error(e.Exception);
            if (ShouldClose(e.Exception))
            {
                // Answering No keeps the app running after the error.
                ExitWithError(2);
            }
        }

        /// <summary>
        /// Asks the user whether the app should close.
        /// </summary>
        /// <param name="ex">The ex.</param>
        /// <returns></returns>
        private static bool ShouldClose(Exception ex)
        {
            var msg = ex.Message;
            if (ex.InnerException != null)
            {
                msg += " --> " + ex.InnerException.Message;    
            }

            var stack = ex.StackTrace;
            if (ex.InnerException != null)
            {
                // The inner stack is placed first, then a separator, then the outer stack.
                stack = ex.InnerException.StackTrace + Environment.NewLine + "----- end of inner exception stack -----" + Environment.NewLine + stack;    
            }
            

            // Yes is the default button, so pressing Enter closes the app.
            return DialogResult.Yes == 
                MessageBox.Show("Unhandled exception:\n\n" + msg + "\n\nStack trace:\n" + stack + "\n\nDo you want to close app?",
                                "Exception", MessageBoxButtons.YesNo, MessageBoxIcon.Error,
                                MessageBoxDefaultButton.Button1);
        }
    }
}
