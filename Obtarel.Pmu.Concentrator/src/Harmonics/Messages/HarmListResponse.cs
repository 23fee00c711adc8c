namespace Obtarel.Pmu.Concentrator.Harmonics.Messages {
	using global::Obtarel.Pmu.Data;
	using global::Obtarel.Pmu.Entities;
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Represents a message containing data about one list of harmonics from ObtarelPmu
	/// </summary>
	public class HarmListResponse {
		/// <summary>
		/// The pmu id, timestamp and counter are fixed at construction; error, status and list
		/// contents are set afterwards by whoever parses the message.
		/// </summary>
		private readonly int _pmuId;
		private readonly Int64 _timestamp;
		private readonly UInt32 _counter;

		public int PmuId {
			get { return _pmuId; }
		}

		public Int64 TimestampUTC {
			get { return _timestamp; }
		}

		public UInt32 Counter {
			get { return _counter; }
		}

		/// <summary>
		/// When true, the extended downloader still marks the counter as received but never saves
		/// the list.
		/// </summary>
		public bool InvalidData { get; set; }

		/// <summary>
		/// Error code reported by the device, if any
		/// </summary>
		public int? ErrorCode { get; set; }

		/// <summary>
		/// The counter of the last saved interim. Only available in response to status messages
		/// </summary>
		public UInt32? LastSavedCounter { get; set; }

		/// <summary>
		/// The number of items the device keeps for the given aggregation period
		/// </summary>
		public UInt16? Capacity { get; set; }

		public List<Aggregate> Harmonics => _list;

		readonly List<Aggregate> _list = new List<Aggregate>();

		/// <summary>
		/// Initializes a new instance of <see cref="HarmListResponse"/>
		/// </summary>
		public HarmListResponse(int pmuId, long ticks, uint counter) {
			_pmuId = pmuId;
			_timestamp = ticks;
			_counter = counter;
		}

		public override string ToString() {
			// A zero timestamp with both last saved counter and capacity set is a status reply, so
			// it is printed as capacity info instead of as a list.
			if (_timestamp == 0) {
				if (LastSavedCounter.HasValue) {
					if (Capacity.HasValue) {
						return "Harm.List capacity info: Pmu:{0}, Error:{1}, Last counter:{2}, Capacity: {3}".FormatWith(
							PmuId,
							ErrorCode.HasValue ? "0x" + ErrorCode.Value.ToString("X2") : "none",
							LastSavedCounter.Value,
							Capacity.Value);
					}
				}
			}

			// The counter appears twice, in decimal and as eight hex digits, matching the hex form
			// used in requests.
			return "Harm.List: Pmu:{0}, Timestamp:{1:yyyy-MM-dd HH:mm:ss}, Counter:{2}(0x{2:X8}) Error:{3}, Items:{4}".FormatWith(
					PmuId,
					TimestampUTC.ToDateTimeUtc(),
					Counter,
					ErrorCode.HasValue ? "0x" + ErrorCode.Value.ToString("X2") : "none",
					Harmonics.Count);
		}

	}
}
