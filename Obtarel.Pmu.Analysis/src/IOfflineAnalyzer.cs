/*
 * Runs a stoppable analysis over a time range using repositories from the given factory, raising
 * IssueFound with a type and message; IssueType's Notice and Critical alias Info and Error.
 */
using System;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;

namespace Obtarel.Pmu.Analysis
{
    public interface IOfflineAnalyzer : IStoppable
    {
        void Analyze(IRepoFactory repoFactory, Range<long> timeRange);
        event Action<IssueType, string> IssueFound;
    }

    public enum IssueType
    {
        Unknown = 0,
        Info = 1,
        Error = 2,
        IssueFound = 3,
        IssueResolved = 4,
        Unhandled = 5,
        ModeEventDetected = 6,
        ModeEventFinished = 7,
        Notice = Info,
        Critical = Error,
    }
}
