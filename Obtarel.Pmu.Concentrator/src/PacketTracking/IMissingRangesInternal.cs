/*
 * Missing packet ranges grouped by source type. Each source keeps a range map whose values carry
 * the request info for each range.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    internal interface IMissingRangesInternal
    {
        IMissingRangesSource GetSource(MissingRangesSourceType source);
        IEnumerable<IMissingRangesSource> GetSources();
    }

    internal interface IMissingRangesSource
    {
        MissingRangesSourceType Source { get; }
        RangeMap<IRangeRequestInfo> Map { get; }
    }
}
