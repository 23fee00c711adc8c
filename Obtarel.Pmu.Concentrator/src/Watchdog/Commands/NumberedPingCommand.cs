using Obtarel.Connections.Commands;

namespace Obtarel.Pmu.Concentrator.Watchdog.Commands
{
	/// <summary>
	/// Keep-alive ping that carries a counter, for devices that support an increasing ping number.
	/// </summary>
	public class NumberedPingCommand : AsciiCommand
	{
		private readonly byte _counter;

		public NumberedPingCommand(byte counter)
		{
			_counter = counter;
		}

		protected override string GetCommandTextImpl()
		{
			// The counter is written as two uppercase hex digits, so 10 gives OBTAREL0A and 255
			// gives OBTARELFF.
			return "OBTAREL{0:X2}".FormatWith(_counter);
		}
	}
}
