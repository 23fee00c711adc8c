using log4net;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.Persistence
{
    /// <summary>
    /// Keeps one batch save within the allowed duration: after each save it sets how many queued
    /// packets the consumer hands on at once, from the time per packet the last save took.
    /// </summary>
    internal class BatchSaveWatchdog
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BatchSaveWatchdog));

        private readonly AsyncListConsumer<Entities.MeasurementPacket> _listConsumer;
        private readonly int _maxBatchSaveDurationMs;

        public BatchSaveWatchdog(AsyncListConsumer<Entities.MeasurementPacket> consumer, int maxBatchSaveDurationMs)
        {
            _listConsumer = consumer;
            _maxBatchSaveDurationMs = maxBatchSaveDurationMs;
        }

        public void UpdateBatchLimits(int savedItems, double elapsedMs)
        {
            if (savedItems <= 0 || elapsedMs <= 0 || _maxBatchSaveDurationMs <= 0)
                return;

            var msPerItem = elapsedMs / savedItems;
            var limit = System.Math.Max(1, (int)(_maxBatchSaveDurationMs / msPerItem));
            if (elapsedMs > _maxBatchSaveDurationMs)
                Log.Warn($"Saving {savedItems} packets took {elapsedMs:0} ms (limit {_maxBatchSaveDurationMs} ms), next batches hold at most {limit}");
            _listConsumer.MaximumNumberOfItemsToSendToProducer = limit;
        }
    }
}
