namespace Obtarel.Caching
{
    /// <summary>
    /// Timing settings are compared in whole seconds by the flush thread; an item is saved when
    /// MaxSecondsBetweenFlushes has passed since its last save, or when SecondsBetweenFlushes has
    /// passed and no write came for SecondsToWaitAfterLastWriteBeforeFlushing.
    /// </summary>
    public class BlockCacheSettings
    {
        /// <summary>
        /// Capacity of the Read cache
        /// </summary>
        public int ReadCacheCapacity { set; get; }
        /// <summary>
        /// Capacity of the Write cache
        /// </summary>
        public int WriteCacheCapacity { set; get; }
        /// <summary>
        /// Number of seconds counting from the last put() to the item to wait before flushing
        /// If after this interval, the service is waiting for inactivity in the input
        /// </summary>
        public int SecondsToWaitAfterLastWriteBeforeFlushing { set; get; }
        /// <summary>
        /// Minimum interval since the last time the item was saved and the current time before saving again
        /// </summary>
        public int SecondsBetweenFlushes { set; get; }
        /// <summary>
        /// Maximum interval since the last time the item was saved and the current time
        /// without forcing a save
        /// </summary>
        public int MaxSecondsBetweenFlushes { set; get; }
        /// <summary>
        /// Limits of memory the library can use when flushing, so in case of a flush
        /// with thousands of entries, it will save in chunks of this size
        /// </summary>
        public int MaxNumberOfBlocksToFlushInOneTransaction { set; get; }
        /// <summary>
        /// Contructor with defaults
        /// </summary>
        public BlockCacheSettings()
        {
            ReadCacheCapacity = 4096;
            WriteCacheCapacity = 4096;
            SecondsToWaitAfterLastWriteBeforeFlushing = 60;
            SecondsBetweenFlushes = 600;
            MaxSecondsBetweenFlushes = 900;
            // Derived from the write capacity assigned just above, so with the default 4096 each
            // save holds at most 1365 items; a later change to WriteCacheCapacity does not update
            // it.
            MaxNumberOfBlocksToFlushInOneTransaction = WriteCacheCapacity / 3;
        }
    }
}
