using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
	/// <summary>
	/// Groups missing-range maps by source type, one per type.
	/// </summary>
	internal class MissingRangesInternal : IMissingRangesInternal
	{
		private readonly Dictionary<MissingRangesSourceType, IMissingRangesSource> _sources;

		/// <summary>Builds an index of the given sources keyed by their <see cref="IMissingRangesSource.Source"/>.</summary>
		/// <param name="sources">The source maps owned by this collection.</param>
		public MissingRangesInternal(params IMissingRangesSource[] sources)
		{
			// Duplicate source types make ToDictionary throw, so each type may be passed only
			// once.
			_sources = sources.ToDictionary(s => s.Source);
		}

		/// <summary>Returns the source associated with the given source type.</summary>
		/// <param name="source">The source type to look up.</param>
		public IMissingRangesSource GetSource(MissingRangesSourceType source)
		{
			// An unknown source type throws KeyNotFoundException rather than returning null.
			return _sources[source];
		}

		/// <summary>Returns all sources owned by this collection.</summary>
		public IEnumerable<IMissingRangesSource> GetSources()
		{
			return _sources.Values;
		}
	}
}
