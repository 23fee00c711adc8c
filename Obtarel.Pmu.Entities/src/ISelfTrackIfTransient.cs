namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Add to Pmu messages that are for sending over WCF. 
    /// This is to let the client-side know whether object was saved to server DB or not
    /// </summary>
    public interface ISelfTrackIfTransient
    {
        /// <summary>
        /// Set once the object has been saved. The client reads it to tell a transient copy from a
        /// persisted one.
        /// </summary>
        bool IsSaved { get; set; }
    }
}
