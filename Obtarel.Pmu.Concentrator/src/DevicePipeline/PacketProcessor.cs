using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    /// <summary>
    /// Handles data packet processing and correction factors application
    /// </summary>
    /// <seealso cref="IProcessor{T}" />
    public class PacketProcessor : IProcessor<IRawPacket>
    {
        private readonly IProfiler Profile = Profiler.GetProfiler(typeof(PacketProcessor));

        private readonly IRepoFactory _repoFactory;

        private readonly PmuLog Log;

        public PacketProcessor(int pmuId, IRepoFactory repoFactory)
        {
            _repoFactory = repoFactory;
            Log = new PmuLog(pmuId, log4net.LogManager.GetLogger(typeof(PacketProcessor)));
        }

        // List to hold directly reading consumers
        private readonly SyncList<IConsumer<IRawPacket>> _directConsumers = new SyncList<IConsumer<IRawPacket>>();

        /// <summary>
        /// Processes the specified packet with this class' Process method and then returns it to other consumers
        /// </summary>
        /// <param name="item">The packet for processing.</param>
        public void ConsumeItem(IRawPacket item)
        {
            item = Process(item);
            OnItemProduced(item);
        }

        /// <summary>
        /// Performs correction factor application on the specified packet.
        /// </summary>
        /// <param name="item">The packet object with raw data.</param>
        /// <returns>
        /// returns packet object with scaled data
        /// </returns>
        public IRawPacket Process(IRawPacket item)
        {
            // Packets without a device id, without frames, or with any status bit in the
            // 0x7E0F0000 mask set are passed on untouched, with no lookup and no scaling.
            if (item.PmuId == -1 || item.DataFrames.Length == 0 || (((int)item.Status) & 0x7E0F0000) > 0)
                return item;

            // Scaling works on the packet's own frames and does not copy the packet first.
            return ApplyScaling(item);
        }

        /// <summary>
        /// Rewires (copies a phase to another) and then Scales the specified PMU Data Packet.
        /// [Caveat! This method does not create copies of items (that are in memory)]
        /// </summary>
        /// <param name="item">The raw packet</param>
        /// <returns>new Packet with scaled data</returns>
        private IRawPacket ApplyScaling(IRawPacket item)
        {
            Log.Debug("Processing item: ", item);

            // get measurement group for Timestamp
            var measurementGroup = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>()
                .GetMeasurementGroupForTimestamp(item.PmuId, item.Timestamp.ReportedTicks);

            // If no measurement group covers the packet's reported time, the packet goes out
            // unscaled.
            if (measurementGroup != null)
            {
                Log.Debug(" - Using MeasGroup: ", measurementGroup);
                item = ApplyScaling(item, measurementGroup);
            }

            return item;
        }

        private static IEnumerable<VectorValue> RewireAndScale(MeasurementGroup group, VectorValue sourceVector)
        {
            // One source vector can give zero, one or several output vectors, one for each
            // rewiring rule. With no rule for its quantity and phase, the vector is dropped from
            // the frame.
            var rules = group.GetRewiringRulesFor(sourceVector.Quantity, (int)sourceVector.PhaseNumber);
            foreach (var rule in rules)
            {
                var factor = group.GetNormalizedFactor(sourceVector.Quantity, rule.ToPhase);
                // Without a scale or rotation for the target phase, only the phase number changes
                // and amplitude and angle are kept as they are.
                if (!(factor.Scale.HasValue || factor.Rotate.HasValue))
                {
                    yield return sourceVector.ChangePhaseNo(rule.ToPhase);
                    continue;
                }

                var amp = sourceVector.Amplitude;
                var ang = sourceVector.Angle;

                //Apply correction factors
                if (factor.Scale.HasValue)
                    amp = amp * factor.Scale.Value;
                // The rotation is added to the angle and the scale multiplies the amplitude, so a
                // vector of 100 at 10 with scale 1.5 and rotate 2 becomes 150 at 12.
                if (factor.Rotate.HasValue)
                    ang = ang + factor.Rotate.Value;

                yield return VectorValue.CreateFromMagAngle(
                    sourceVector.Quantity, rule.ToPhase, amp, ang);
            }
        }

        public static IRawPacket ApplyScaling(IRawPacket item, MeasurementGroup group)
        {
            if (group.HasCorrectionFactorsOrRewiring)
            {
                // A single buffer is reused for every frame and is cleared before each frame, so
                // vectors from one frame never reach another.
                var newVectors = new List<VectorValue>();

                foreach (var frame in item.DataFrames)
                {
                    newVectors.Clear();

                    foreach (var vector in frame.Vectors)
                    {
                        var scaled = RewireAndScale(group, vector);
                        newVectors.AddRange(scaled);
                    }
                    // Each frame's vector list is replaced in place after all its vectors are
                    // rewired. Rules are read from the original vectors, never from vectors
                    // already rewired.
                    frame.Vectors.Clear();
                    frame.Vectors.AddRange(newVectors);
                }
            }
            return item;
        }

        /// <summary>
        /// Occurs when an item has been processed and is ready for distribution
        /// </summary>
        public event EventHandler<ProducedItemEventArgs<IRawPacket>> ItemProduced;

        /// <summary>
        /// Adds an process item consumer directly connected to the scaling processor
        /// </summary>
        /// <param name="consumer">Consumer to be notified once an item is processed and ready for distribution</param>
        public void AddConsumer(IConsumer<IRawPacket> consumer)
        {
            _directConsumers.Add(consumer);
        }

        public void Stop()
        {
            // Stopping removes the direct consumers but not the ItemProduced subscribers.
            _directConsumers.Clear();
        }

        /// <summary>
        /// Passes the processed item to the directly connected consumers and then raises
        /// <see cref="ItemProduced" />, unless a direct consumer marked the item as invalid.
        /// </summary>
        /// <param name="item">Processed item</param>
        protected virtual void OnItemProduced(IRawPacket item)
        {
            // Direct consumers run in the order they were added and all share the same packet, so
            // a later consumer sees any change an earlier one made.
            foreach (var consumer in _directConsumers)
            {
                using (Profile.Step(consumer.ToString()))
                    consumer.ConsumeItem(item);

                // The flag is checked after each consumer. Once set, the remaining consumers and
                // the ItemProduced subscribers do not receive the packet.
                if (item.Status.HasFlag(PacketStatus.InvalidData))
                {
                    Log.Error(
                        "Consumer '", consumer.ToString(), "' marked item counter '",
                        item.Timestamp.MessageCounter.ToString(),
                        "' as completely invalid - other consumers will not receive this item");
                    return;
                }
            }

            using (Profile.Step("ItemProduced"))
                ItemProduced?.Invoke(this, new ProducedItemEventArgs<IRawPacket>(item));
        }
    }
}
