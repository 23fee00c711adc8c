namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// The stages of a device request, compared by number with its RequestStatus.
    /// </summary>
    public enum RequestStatusCode
    {
        Requested = RequestStatus.Requested,
        Complete = RequestStatus.AllDownloadFinished
    }
}
