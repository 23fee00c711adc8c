namespace Obtarel.Pmu.Concentrator.Harmonics.Commands {
	using global::Obtarel.Extensions;
	using global::Obtarel.Pmu.Entities;
	using global::Obtarel.Connections.Commands;
	using global::Obtarel.Pmu.Data;

	/// <summary>
	/// Legacy request that names a list by its start time.
	/// </summary>
	class HarmListLegacyRequestCommand : AsciiCommand {

		private readonly uint _unixTimestamp;

		/// <summary>
		/// Creates a new harmonics list request object for the specified timestamp
		/// </summary>
		/// <param name="unixTimestamp">10-minute timestamp expressed in seconds since unix epoch (midnight, jan 1 1970, utc timezone)</param>
		public HarmListLegacyRequestCommand(uint unixTimestamp) {
			_unixTimestamp = unixTimestamp;
		}


		protected override string GetCommandTextImpl() {
			// Uses the same HRMINF prefix as the extended request, but with eight hex digits of
			// unix seconds where that one has the counter.
			return "HRMINF{0:X8}".FormatWith(_unixTimestamp).AppendCrcCCITT();
		}

		public override string ToString() {
			return base.ToString() + " Timestamp: {0} UNIX ({1:yyyy-MM-dd-HH:mm:ss} UTC)".FormatWith(_unixTimestamp, UnixTimeTag.UnixTimeToDateTimeUTC(_unixTimestamp, 0u));
		}

	}
}
