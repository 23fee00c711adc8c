using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
	/// <summary>
	/// Holds, for one source type, the ranges still to request and the rate wanted for each.
	/// </summary>
	internal class MissingRangesSource : IMissingRangesSource
	{
		private readonly MissingRangesSourceType _name;
		private readonly RangeMap<IRangeRequestInfo> _map;

		/// <summary>
		/// Source type of this map.
		/// </summary>
		public MissingRangesSourceType Source => _name;

		/// <summary>
		/// Get out what ranges do we need to request from a device, and
		/// at which rate for each such range.
		/// </summary>
		public RangeMap<IRangeRequestInfo> Map => _map;

		private MissingRangesSource(MissingRangesSourceType type)
			: this(type, Enumerable.Empty<IStatusRange<IRangeRequestInfo>>())
		{
		}

		private MissingRangesSource(MissingRangesSourceType type, IEnumerable<IStatusRange<IRangeRequestInfo>> statuses)
		{
			_name = type;
			_map = new RangeMap<IRangeRequestInfo>(statuses);
		}

		/// <summary>Creates a new missing-ranges source map.</summary>
		/// <param name="type">The source type this map represents.</param>
		/// <param name="statuses">Optional initial set of status ranges. If empty, the map starts empty.</param>
		/// <returns>The newly created source map.</returns>
		public static IMissingRangesSource Create(MissingRangesSourceType type, IEnumerable<IStatusRange<IRangeRequestInfo>> statuses = null)
		{
			// A null statuses argument is treated the same as an empty one, so the map always
			// exists.
			return new MissingRangesSource(type, statuses ?? Enumerable.Empty<IStatusRange<IRangeRequestInfo>>());
		}
	}
}
