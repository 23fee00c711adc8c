namespace Obtarel.Pmu.Concentrator.Harmonics.Commands {
	using global::Obtarel.Extensions;
	using global::Obtarel.Pmu.Entities;
	using global::Obtarel.Connections.Commands;

	/// <summary>
	/// Extended protocol request for one harmonic list by its counter.
	/// </summary>
	public class HarmListRequestCommand : AsciiCommand {

		private readonly uint _harmCounter;

		/// <summary>
		/// Creates a new harmonics list request object for the specified counter
		/// </summary>
		/// <param name="harmCounter">Interim counter. Counter 0 is sent as a status request</param>
		public HarmListRequestCommand(uint harmCounter) {
			_harmCounter = harmCounter;
		}

		/// <summary>
		/// Returns the command text for the request, with the counter in hex and a CRC appended
		/// </summary>
		/// <returns></returns>
		protected override string GetCommandTextImpl() {
			// Example: counter 26 gives "HRMINF0000001A" with the CRC appended; counter 0 gives
			// the status request.
			return "HRMINF{0:X8}".FormatWith(_harmCounter).AppendCrcCCITT();
		}

		public override string ToString() {
			return base.ToString() + " Counter: " + _harmCounter;
		}
	}
}
