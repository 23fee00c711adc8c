/*
 * Launches the configurator behind a splash screen. Main shows an AboutForm on its own STA
 * background thread and waits up to five seconds for its Load. It then runs the main application,
 * which receives Splasher.CloseAsync so it can drop the splash itself, and closes the splash once
 * the application returns. Splasher keeps its state in static fields, with one lock guarding the
 * handover of the thread and the form. The load signal is thrown away after its single wait.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Obtarel.Weld.Configurator.Forms;

namespace Obtarel.Weld.Configurator.Launcher
{
    static class Program
    {
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Cursor.Current = Cursors.AppStarting;

            // Update and start the splasher.
            Splasher.Show(() => new AboutForm(true), (f, s) => { });
            // Returns after the form's Load or after five seconds, whichever comes first, so a
            // splash that never loads cannot hold up startup.
            Splasher.WaitUntilLoaded();

            Cursor.Current = Cursors.Default;

            // If the application already closed the splash through CloseAsync, the Close below
            // finds _splashThread null and returns.
            StartMainApp(args);

            // Expecting all modal windows to be closed,
            // and/or all tabs to be displayed.
            //  - close the splash form.
            Splasher.Close();
        }

        #region start main app
        /// <summary>
        /// Because this method is never inlined into Main, the types of Configurator.Program are
        /// resolved only when it is compiled, which happens after the splash is shown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StartMainApp(string[] args)
        {
            try
            {
                Configurator.Program.RunApplication(args, Splasher.CloseAsync);
            }
            catch(Exception e)
            {
                // Any exception from the application ends in a message box, and Main still goes on
                // to close the splash.
                MessageBox.Show(e.ToString());
            }
            
        }
        #endregion
    }

    public class Splasher
    {
        #region fields
        /// <summary>
        /// Guards _splashThread and _splashForm while the splash thread publishes its form and
        /// Close tears it down.
        /// </summary>
        private static readonly object _accessLock = new object();
        /// <summary>
        /// The Load handler sets this event; WaitUntilLoaded then nulls it, which turns any later
        /// handler run or wait into a no-op.
        /// </summary>
        private static AutoResetEvent _formLoaded = new AutoResetEvent(false);
        private static Func<Form> _splashCtor;
        private static Form _splashForm = null;
        private static Thread _splashThread = null;
        private static Action<Form, string> _updateStatus;
        /// <summary>
        /// Only the first CloseAsync call queues a close, because this flag is never reset.
        /// </summary>
        private static bool _asyncClosingInProgress = false;
        #endregion

        #region private methods
        /// <summary>
        /// Builds the form on the splash thread so that thread owns it. Reading Handle forces the
        /// handle to exist before the form is published, which Invoke in Close needs. If Close ran
        /// first and cleared _splashThread, the form is disposed instead of shown.
        /// </summary>
        private static void ShowThread()
        {
            Form f = _splashCtor();
            f.StartPosition = FormStartPosition.CenterScreen;
            f.TopMost = true;
            AttachLoadedHandler(f);
            IntPtr handle = f.Handle;
            lock (_accessLock)
            {
                if (_splashThread != Thread.CurrentThread)
                {
                    f.Dispose();
                    return;
                }
                _splashForm = f;
            }

            // Runs this thread's message loop until the form is closed.
            Application.Run(f);
        }

        private static void AttachLoadedHandler(Form f)
        {
            if (f  != null)
            {
                f.Load += OnSplashFormLoaded;
            }
        }
        private static void DetachLoadedHandler(Form f)
        {
            if (f != null)
            {
                f.Load -= OnSplashFormLoaded;
            }
        }
        /// <summary>
        /// Signals WaitUntilLoaded and detaches itself, so the signal is sent once.
        /// </summary>
        private static void OnSplashFormLoaded(object sender, EventArgs e)
        {
            AutoResetEvent are = _formLoaded;
            if (are == null)
            {
                return;
            }
            are.Set();
            DetachLoadedHandler(_splashForm);
        }
        #endregion

        #region public methods
        public static void WaitUntilLoaded()
        {
            AutoResetEvent are = _formLoaded;
            if (are == null)
            {
                return;
            }
            are.WaitOne(TimeSpan.FromSeconds(5));
            _formLoaded = null;
        }
        /// <summary>
        /// Only the first call starts a thread. The thread needs STA for the Windows Forms message
        /// loop, and IsBackground keeps an open splash from holding the process alive.
        /// </summary>
        public static void Show(Func<Form> splashCreator, Action<Form,string> updateStatus)
        {
            // Make sure it's only launched once.
            if (_splashThread != null)
                return;
            _splashCtor = splashCreator;
            _updateStatus = updateStatus;
            _splashThread = new Thread(new ThreadStart(ShowThread));
            _splashThread.IsBackground = true;
            _splashThread.SetApartmentState(ApartmentState.STA);
            _splashThread.Start();
        }

        /// <summary>
        /// When no form has been published yet, this only clears the thread, so ShowThread later
        /// discards its form. Otherwise it closes the form on its own thread through Invoke and
        /// ignores any failure.
        /// </summary>
        public static void Close()
        {
            lock (_accessLock)
            {
                if (_splashThread == null)
                    return;
                if (_splashForm == null)
                {
                    _splashThread = null;
                    return;
                }
                try
                {
                    DetachLoadedHandler(_splashForm);
                    _splashForm.Invoke(new MethodInvoker(_splashForm.Close));
                }
                catch (Exception)
                {

                }
                _splashThread = null;
                _splashForm = null;
            }
        }

        /// <summary>
        /// Passes the text and the current form to the status callback; any exception is swallowed.
        /// </summary>
        public static void SetStatus(string value)
        {
            try
            {
                if (_splashForm == null)
                    return;
                _updateStatus(_splashForm, value);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Closes on a pool thread, so the caller does not block on the Invoke to the splash
        /// thread.
        /// </summary>
        public static void CloseAsync()
        {
            if(_asyncClosingInProgress == true)
            {
                return;
            }
            _asyncClosingInProgress = true;
            ThreadPool.QueueUserWorkItem((s) =>
            {
                Close();
            });
        }
        /// <summary>
        /// Runs callback on the pool thread after Close; if a close was already queued, callback is
        /// never run.
        /// </summary>
        public static void CloseAsync(Action callback)
        {
            if (_asyncClosingInProgress == true)
            {
                return;
            }
            _asyncClosingInProgress = true;
            ThreadPool.QueueUserWorkItem((s) =>
            {
                Close();
                callback();
            });
        }
        #endregion
    }
}
