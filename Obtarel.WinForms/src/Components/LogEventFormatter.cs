/*
 * Picks the text (First) and background (Second) colours of a logged line, or null to keep the
 * colours of its level.
 */
using System.Drawing;
using log4net.Core;

namespace Obtarel.WinForms.Components
{
	public delegate (Color First, Color Second)? LogEventFormatter(LoggingEvent loggingEvent, string message);
}
