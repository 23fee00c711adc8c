/*
 * Result report returned by SaveOrUpdateIfSmallerResolutionExists: the saved items, success, the
 * exception, the elapsed milliseconds, and an average per 250 ms.
 */
using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface ILoggerInfo<T>
    {
        IList<T> SavedItems { get; }
        bool Success { get; }
        Exception Exception { get; }
        double TimeElapsedMs { get; }
        double AveragePer250ms { get; }
    }
}
