/*
 * Runs a single splash form on its own STA background thread with its own message loop, so the
 * form stays responsive while the main thread starts up. All state is static. Show creates the
 * thread, which builds the form from the factory. SetStatus hands status text to the caller's
 * callback. Close marshals Close onto the splash thread, which ends Application.Run, and then
 * clears the fields so Show can run again.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Obtarel.WinForms.Components
{
	public class Splasher
	{
		private static Func<Form> _splashCtor;
		private static Action<Form, String> _updateStatus;
		private static readonly object _accessLock = new object();
		private static Form _splashForm;
		private static Thread _splashThread;
		private static bool _asyncClosingInProgress;

		static void ShowThread()
		{
			_splashForm = _splashCtor();
			_splashForm.StartPosition = FormStartPosition.CenterScreen;
			_splashForm.TopMost = true;
			Application.Run(_splashForm);
		}

		/// <summary>
		/// Returns before the form exists. Until the thread has built it, SetStatus sees a
		/// null form and does nothing, and Close waits for it.
		/// </summary>
		public static void Show(Func<Form> splashCreator, Action<Form, String> updateStatus)
		{
			if (_splashThread != null) // Not expected, but precautionary
				return;
			_splashCtor = splashCreator;
			_updateStatus = updateStatus;

			_splashThread = new Thread(ShowThread);
			_splashThread.IsBackground = true;
			_splashThread.SetApartmentState(ApartmentState.STA);
			_splashThread.Start();
		}

		public static void Close()
		{
			var thread = _splashThread;
			if (thread == null)
				return;
			SpinWait.SpinUntil(() => !thread.IsAlive || (_splashForm != null && _splashForm.IsHandleCreated));

			try
			{
				// Note: we should not use lock on the _splashForm here,
				// as this can cause deadlock when waiting on the thread that needs a
				// lock on the _splashForm, and we are holding
				// it to wait for a thread that is able to free it
				_splashForm.Invoke(new MethodInvoker(_splashForm.Close));
			}
			catch (Exception)
			{
				// Ignore any exception,
			}

			_splashThread = null;
			_splashForm = null;
		}

		public static void SetStatus(String value)
		{
			try
			{
				if (_splashForm == null)
					return;
				// The callback runs on the caller's thread, not the splash thread, so any
				// marshalling to the form is up to the callback.
				_updateStatus(_splashForm, value);
			}
			catch
			{
				// ignored
			}
		}

		public static void CloseAsync()
		{
			if (_asyncClosingInProgress)
				return;

			_asyncClosingInProgress = true;

			// Close runs on a pool thread so the caller does not wait for the splash thread; the
			// flag makes later CloseAsync calls return at once until that close has finished.
			ThreadPool.QueueUserWorkItem(s =>
			{
				Close();
				_asyncClosingInProgress = false;
			});
		}

		public static void CloseAsync(Action callback)
		{
			if (_asyncClosingInProgress)
				return;

			_asyncClosingInProgress = true;

			ThreadPool.QueueUserWorkItem(s =>
			{
				Close();
				_asyncClosingInProgress = false;
				callback();
			});
		}
	}
}
