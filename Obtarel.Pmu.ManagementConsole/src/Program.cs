/*
 * Runs the console as a single instance. If another instance is running, that instance is
 * activated and this process ends. Otherwise logging is configured, settings are loaded, exception
 * handlers are hooked, and MainForm runs until closed, after which settings are saved. Exceptions
 * are logged and shown in a box asking whether to exit. Yes exits with code 1 from startup, or 2
 * from the handlers.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;
using System.Security;
using Obtarel.Native;
using log4net;
using log4net.Config;

// ReSharper disable LocalizableElement

namespace Obtarel.Pmu.ManagementConsole {

	static class Program {
		private static readonly ILog Log = LogManager.GetLogger(typeof(Program).Name + ".Main");


		[STAThread]
		static void Main(string[] args) {
			// The using keeps the instance object alive until Main returns, which covers the whole
			// message loop.
			using (SingleAppInstance app = new SingleAppInstance("Obtarel.Pmu.Gui.Instance")) {
				if (app.NoOtherInstanceRunning) {
					CreateNewInstance(args);
				} else {
					app.ActivateOtherInstance();
				}
			}
		}

		private static void CreateNewInstance(string[] args) {
			try {
				XmlConfigurator.Configure();
				Log4NetExt.Info(Log, "App started: ", GetAppName());
				Settings.Load(true);

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				// Hooked before Application.Run, so exceptions on the UI thread during the loop go
				// to Application_ThreadException and those from other threads go to the domain
				// handler.
				Application.ThreadException += Application_ThreadException;
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
				Application.Run(new MainForm());
				// Reached only when the message loop ends without an exception; any caught
				// exception skips the save.
				Settings.Save();
				Log4NetExt.Info(Log, "App ended: ", GetAppName());
			} catch (Exception exception) {
				Log.Error(exception);
				if (ShouldClose(exception))
					ExitWithError(1);
			}
		}

		private static void ExitWithError(int errNo) {
			Log4NetExt.Warn(Log, "App ended: ", GetAppName());
			Environment.Exit(errNo);
		}


		private static string GetAppName() {
			return Application.ProductName + " v" + Application.ProductVersion + " SVNINFO: " + SvnInfo.FullVersionPlatform;
		}

		/// <summary>
		/// Handler for unhandled exceptions of the application domain
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
			if (e.ExceptionObject == null) {
				return;
			}

			// An exception is routed through the same prompt as UI exceptions. A thrown object
			// that is not an Exception is only logged, with no prompt.
			var exception = e.ExceptionObject as Exception;
			if (exception != null) {
				Application_ThreadException(sender, new ThreadExceptionEventArgs(exception));
				return;
			}

			Log4NetExt.Error(Log, sender, e.ExceptionObject.ToString());
		}

		/// <summary>
		/// Generic Exception Handler - to catch any UI exceptions
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		static void Application_ThreadException(object sender, ThreadExceptionEventArgs e) {
			Log.Error(e.Exception);
			if (ShouldClose(e.Exception))
				ExitWithError(2);
		}

		/// <summary>
		/// Joins the outer and inner messages with " --&gt; " and puts the inner stack before the
		/// outer one; exceptions nested deeper are not shown. Returns true only when the user
		/// answers Yes.
		/// </summary>
		private static bool ShouldClose(Exception ex) {
			string errorMessage = ex.Message;
			if (ex.InnerException != null)
				errorMessage += " --> " + ex.InnerException.Message;
			string stackTrace = ex.StackTrace;
			if (ex.InnerException != null)
				stackTrace = ex.InnerException.StackTrace + Environment.NewLine + "----- end of inner exception stack -----" + Environment.NewLine + stackTrace;
			return MessageBox.Show("Unhandled exception:\n\n" + errorMessage + "\n\nStack trace:\n" + stackTrace + "\n\nDo you want to close app?", "Exception", MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
		}

	}

}
