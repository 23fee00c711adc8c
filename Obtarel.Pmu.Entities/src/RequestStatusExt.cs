/*
 * Reads combinations of RequestStatus flags to answer questions about a request's progress and
 * outcome.
 */
namespace Obtarel.Pmu.Entities
{
    public static class RequestStatusExt
    {
        /// <summary>
        /// Error counts as canceled, so a request that failed is reported as canceled.
        /// </summary>
        public static bool IsCanceled(this RequestStatus @this)
            => @this.HasFlag(RequestStatus.Canceled) || @this.HasFlag(RequestStatus.Error);

        public static bool IsArchiveReady(this RequestStatus @this)
            => @this.HasFlag(RequestStatus.ArchiveReady);

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this means ArchiveReady OR (RemoteDataDownloaded
        /// AND SdDataTransfered). ArchiveReady alone is enough, even with Canceled set.
        /// </summary>
        public static bool IsAllDataInDatabase(this RequestStatus @this)
            => @this.HasFlag(RequestStatus.ArchiveReady) || @this.HasFlag(RequestStatus.RemoteDataDownloaded) && @this.HasFlag(RequestStatus.SdDataTransfered);

        public static bool IsAllSdDataInDatabase(this RequestStatus @this)
            => !@this.HasFlag(RequestStatus.Canceled) && @this.HasFlag(RequestStatus.SdDataTransfered);

        public static bool IsAllRemoteDataInDatabase(this RequestStatus @this)
            => !@this.HasFlag(RequestStatus.Canceled) && @this.HasFlag(RequestStatus.RemoteDataDownloaded);
    }
}
