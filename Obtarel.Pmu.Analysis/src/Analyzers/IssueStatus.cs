/*
 * Issue lifecycle states; the later names are aliases sharing numeric values, so BecameTooBig and
 * BecameTooSmall both equal EventStarted.
 */
namespace Obtarel.Pmu.Analysis.Analyzers
{
    public enum IssueStatus
    {
        NoIssues = 0,
        EventStarted = 1,
        EventActive = 2,
        EventFinished = 3,
        Started = EventStarted,
        Finished = EventFinished,
        BecameTooBig = EventStarted,
        BecameTooSmall = EventStarted,
        ResolvedIssue = EventFinished,
    }
}
