/*
 * Shows log output collected by a BackgroundLogWatcher in a RichTextBox. The watcher raises either
 * a plain-text event or an event carrying LoggingEvent arrays, chosen by useRichFormatting, and
 * only the matching handler is attached. Each handler moves itself onto the parent control's
 * thread, trims the box once it passes the size limit, and appends the new output. It then either
 * scrolls to the end or puts the caret back, as the auto-scroll callback decides. The constructor
 * starts the watcher; Dispose detaches the same handler and then stops and disposes the watcher.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using log4net.Core;
using Obtarel.Core;
using Obtarel.Log4Net;

namespace Obtarel.WinForms.Components
{
	public class RichTextBoxBackgroundLogAppender : IDisposable
	{
		private readonly Control _parentForm;
		private readonly BackgroundLogWatcher _backgroundLogWatcher;
		private readonly RichTextBox _tbLog;
		private readonly RichTextBoxLogHelper _rtbHelper;
		private readonly Func<bool> _shouldAutoScrollToBottom;
		private readonly bool _useRichFormatting;
		/// <summary>
		/// Limit in characters (1,048,576). Once TextLength exceeds it, roughly the older half of
		/// the text is dropped before the next append.
		/// </summary>
		private const int LogBufferSize = 1024 * 1024;

		/// <param name="parentForm">The form you want to invoke on</param>
		public RichTextBoxBackgroundLogAppender([NotNull] Control parentForm, [NotNull] RichTextBox logRichTextBox, int pollIntervalMs, bool useRichFormatting = false)
			: this(
				parentForm,
				logRichTextBox,
				shouldAutoScroll: () => false,
				pollIntervalMs: pollIntervalMs,
				useRichFormatting: useRichFormatting)
		{
		}

		/// <summary>
		/// Auto-scroll follows the check box's live Checked value, read on every append, so
		/// toggling it takes effect with the next batch.
		/// </summary>
		public RichTextBoxBackgroundLogAppender(
			[NotNull] Control parentForm,
			[NotNull] RichTextBox logRichTextBox,
			[NotNull] CheckBox autoScrollCheckbox,
			int pollIntervalMs,
			bool useRichFormatting = false, Level logLevelThreshold = null)
			: this(
				parentForm,
				logRichTextBox,
				shouldAutoScroll: () => autoScrollCheckbox.Checked,
				pollIntervalMs: pollIntervalMs,
				useRichFormatting: useRichFormatting,
				logLevelThreshold: logLevelThreshold)
		{
		}
		/// <param name="parentForm">Form to do invokes on</param>
		/// <param name="logRichTextBox">Rte to write into</param>
		/// <param name="shouldAutoScroll">Should auto scroll to bottom as text comes in</param>
		/// <param name="logLevelThreshold">Messages on this level or greater are logged</param> 
		public RichTextBoxBackgroundLogAppender(
			[NotNull] Control parentForm,
			[NotNull] RichTextBox logRichTextBox,
			Func<bool> shouldAutoScroll,
			int pollIntervalMs,
			bool useRichFormatting = false,
			Level logLevelThreshold = null,
			[CanBeNull]LogEventFormatter formatterFunc = null)
		{
			// This must be set before AttachHandlers, because it picks which watcher event is
			// subscribed, and DetachHandlers reads the same field to undo that choice.
			_useRichFormatting = useRichFormatting;

			_parentForm = parentForm;
			_rtbHelper = new RichTextBoxLogHelper(logRichTextBox, formatterFunc);
			_backgroundLogWatcher = new BackgroundLogWatcher(pollIntervalMs, logLevelThreshold);
			_tbLog = logRichTextBox;
			_shouldAutoScrollToBottom = shouldAutoScroll;

			AttachHandlers();

			// Start comes last so no event can arrive before the fields and handlers are in place.
			_backgroundLogWatcher.Start();
		}

		private void AttachHandlers()
		{
			if (_useRichFormatting)
				_backgroundLogWatcher.NewLogEventsAvailable += NewLogEventsAvailable;
			else
				_backgroundLogWatcher.NewLogsAvailable += NewLogsAvailable;
		}

		private void DetachHandlers()
		{
			if (_useRichFormatting)
				_backgroundLogWatcher.NewLogEventsAvailable -= NewLogEventsAvailable;
			else
				_backgroundLogWatcher.NewLogsAvailable -= NewLogsAvailable;
		}

		private void NewLogsAvailable(string s)
		{
			// Events can arrive after the form is closed or before its handle exists, when Invoke
			// would fail, so the text is dropped.
			if (_parentForm.IsDisposed || !_parentForm.IsHandleCreated)
				return;

			if (_parentForm.InvokeRequired)
			{
				// Invoke blocks the watcher's thread until the UI thread has run this method again
				// with the same text; there InvokeRequired is false and the append goes ahead.
				_parentForm.Invoke(new Action<string>(NewLogsAvailable), s);
				return;
			}

			try
			{
				// Trim buffer if over max size
				if (_tbLog.TextLength > LogBufferSize)
				{
					var txt = _tbLog.Text;

					// The cut is made at the first line break after the midpoint so the kept text
					// starts on a whole line. For example, at 1,048,600 characters the search
					// starts at 524,300, and everything up to and including that break goes. The
					// +1 below skips the single newline character the box stores as a line break.
					var i = txt.IndexOf('\n', _tbLog.TextLength / 2);

					if (i < 0)
						i = _tbLog.TextLength / 2;

					_tbLog.Text = txt.Substring(i + 1);
				}

				// remember the start selection point to restore it if user is not in autoscroll mode
				var selstart = _tbLog.SelectionStart;

				// do the actual appending at the end
				_tbLog.SelectionStart = _tbLog.TextLength;
				// With an empty selection at the end, setting SelectedText inserts s there and
				// moves the caret past it.
				_tbLog.SelectedText = s;

				// Without auto-scroll the caret goes back to the position saved before the append,
				// so a user reading older lines is not pulled down.
				if (_shouldAutoScrollToBottom())
				{
					_tbLog.SelectionStart = _tbLog.TextLength;
					_tbLog.ScrollToCaret();
				}
				else
				{
					_tbLog.SelectionStart = selstart;
				}
			}
			catch
			{
				// ignore errors
			}
		}

		/// <summary>
		/// Same flow as NewLogsAvailable, but each event is written through the helper so it gets
		/// its own colours. The selection is saved once before the batch and restored once after
		/// all of it.
		/// </summary>
		private void NewLogEventsAvailable(LoggingEvent[] obj)
		{
			if (_parentForm.IsDisposed || !_parentForm.IsHandleCreated)
				return;

			if (_parentForm.InvokeRequired)
			{
				_parentForm.Invoke(new Action<LoggingEvent[]>(NewLogEventsAvailable), obj);
				return;
			}

			try
			{
				// Trim buffer if over max size
				if (_tbLog.TextLength > LogBufferSize)
				{
					var txt = _tbLog.Text;

					var i = txt.IndexOf('\n', _tbLog.TextLength / 2);

					if (i < 0)
						i = _tbLog.TextLength / 2;

					_tbLog.Text = txt.Substring(i + 1);
				}

				// remember the start selection point to restore it if user is not in autoscroll mode
				var selstart = _tbLog.SelectionStart;

				// do the actual appending at the end
				foreach (var loggingEvent in obj)
					_rtbHelper.Log(loggingEvent);

				if (_shouldAutoScrollToBottom())
				{
					_tbLog.SelectionStart = _tbLog.TextLength;
					_tbLog.ScrollToCaret();
				}
				else
				{
					_tbLog.SelectionStart = selstart;
				}
			}
			catch
			{
				// ignore errors
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Called only with true from Dispose.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposing)
				return;
			// Detaching first stops new batches from reaching this object while the watcher shuts
			// down.
			DetachHandlers();

			_backgroundLogWatcher.Stop();
			_backgroundLogWatcher.Dispose();
		}

		#endregion
	}
}
