/*
 * Writes timestamped lines into a RichTextBox, coloured by severity or by an optional formatter
 * callback. Every public variant ends in Log(DateTime, ...), which appends at the end of the text.
 * log4net events come in through the internal Log(LoggingEvent), which picks the colours.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Obtarel.Core;
using JetBrains.Annotations;
using log4net.Core;
using log4net.Layout;

namespace Obtarel.WinForms.Components
{
	public class RichTextBoxLogHelper
	{
		private readonly RichTextBox _rtb;
		private readonly LogEventFormatter _formatterFn;

		public RichTextBoxLogHelper(RichTextBox rtb, LogEventFormatter formatterFn = null)
		{
			_rtb = rtb;
			_formatterFn = formatterFn;
		}

		public void LogDebug(string message)
		{
			Log(message, Color.DarkGray, _rtb.BackColor);
		}

		public void LogInfo(string message)
		{
			Log(message, Color.Black, _rtb.BackColor);
		}

		public void LogError(string message)
		{
			// Error lines are black text on a light red background; success lines are dark green
			// on light green.
			Log(message, Color.Black, Color.FromArgb(255, 200, 200));
		}

		public void LogSuccess(string message)
		{
			Log(message, Color.DarkGreen, Color.FromArgb(200, 255, 200));
		}

		public void LogDebug(DateTime timestamp, string message)
		{
			Log(timestamp, message, Color.DarkGray, _rtb.BackColor);
		}

		public void LogInfo(DateTime timestamp, string message)
		{
			Log(timestamp, message, Color.Black, _rtb.BackColor);
		}

		public void LogError(DateTime timestamp, string message)
		{
			Log(timestamp, message, Color.Black, Color.FromArgb(255, 200, 200));
		}

		public void LogSuccess(DateTime timestamp, string message)
		{
			Log(timestamp, message, Color.DarkGreen, Color.FromArgb(200, 255, 200));
		}

		/// <summary>
		/// Stamps the line with TimeProvider.UtcNow converted to local time.
		/// </summary>
		public void Log(string message, Color foreColor, Color backColor)
		{
			// ReSharper disable once AssignNullToNotNullAttribute
			Log(TimeProvider.UtcNow.ToLocalTime(), message, foreColor, backColor);
		}

		public void Log([NotNull]DateTime time, string message, Color foreColor, Color backColor)
		{
			var f = _rtb.ForeColor;
			var b = _rtb.BackColor;

			// When the requested colours equal the box defaults, AppendText is enough. Otherwise
			// the caret is moved to the end and the colours are set on the empty selection, so
			// only the inserted text takes them.
			if (f == foreColor && backColor == b)
				_rtb.AppendText("{0:d.M.HH:mm:ss.f} {1}\r\n".FormatWith(time, message));
			else
			{
				_rtb.SelectionStart = _rtb.TextLength;
				_rtb.SelectionColor = foreColor;
				_rtb.SelectionBackColor = backColor;
				_rtb.SelectedText = "{0:d.M.HH:mm:ss.f} {1}\r\n".FormatWith(time, message);
			}
		}

		/// <summary>
		/// Clears the whole box rather than cutting part of it.
		/// </summary>
		public void TrimIfExceedsMaxLength(int maxLength)
		{
			if (_rtb.TextLength > maxLength)
				_rtb.Clear();
		}

		public void ScrollToBottom()
		{
			_rtb.SelectionStart = _rtb.TextLength;
			_rtb.ScrollToCaret();
		}

		internal void Log(LoggingEvent e)
		{
			var message = e.RenderedMessage;

			// A formatter that returns a value overrides the level colours, using First as the
			// text colour and Second as the background. A null result falls back to the level rule
			// below.
			if (_formatterFn != null)
			{
				var res = _formatterFn(e, message);
				if (res.HasValue)
				{
					Log(e.TimeStamp, message, res.Value.First, res.Value.Second);
					return;
				}
			}

			// Only Debug itself is grey. Warn and every higher level use the error colours, and
			// any other level, including ones below Debug, is written as info.
			if (e.Level == Level.Debug)
				LogDebug(e.TimeStamp, message);
			else if (e.Level >= Level.Warn)
				LogError(e.TimeStamp, message);
			else
				LogInfo(e.TimeStamp, message);
		}
	}
}
