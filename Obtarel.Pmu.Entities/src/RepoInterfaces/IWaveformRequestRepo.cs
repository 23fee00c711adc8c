/*
 * Declares tracking of waveform requests, each found by a device id and a uint counter. A view
 * narrowed by devices and an in-memory preload both return the same interface, so either can be
 * chained before the queries. Requests can be looked up, fetched or created, listed by time range,
 * or read in sorted pages.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IWaveformRequestRepo : IRepo<WaveformRequest>
    {
        IWaveformRequestRepo GetRepoForPmuDevices(IEnumerable<int> pmuIds);

        IWaveformRequestRepo PreloadToMemory();
        
        WaveformRequest GetNextUnfinishedRequest(int pmuId);

        /// <summary>
        /// Finds the request from a PmuId and a Counter
        /// </summary>
        WaveformRequest FindRequest(int pmuId, uint counter);

        /// <summary>
        /// Unlike FindRequest, this also takes an optional time, a uint range of blocks and a
        /// ushort channels value, which describe the request.
        /// </summary>
        WaveformRequest GetOrCreateRequest(int pmuId, uint counter, long? time, Range<uint> blocksToCollect, ushort channels);

        IEnumerable<WaveformRequest> FindByTimeRange(Range<long> timeRange, bool finishedOnly);

        /// <summary>
        /// Takes the same arguments as FindByTimeRange but yields WaveformRequestShortInfo items
        /// instead of full requests.
        /// </summary>
        IEnumerable<WaveformRequestShortInfo> FindInfoByTimeRange(Range<long> timeRange, bool finishedOnly);

        /// <summary>
        /// start and count pick one page of results sorted by the property named in sortProperty.
        /// GetAllPages instead returns every page, each of pageSize items.
        /// </summary>
        ResultPage<WaveformRequestShortInfo> GetInfoPageSorted(int start, int count, string sortProperty, bool finishedOnly = false, bool descending = false);
        List<ResultPage<WaveformRequestShortInfo>> GetAllPages(int pageSize, string sortProperty, bool finishedOnly = false, bool descending = false);
    }
}
