/*
 * Fans each raw packet of one PMU out to every registered C37.118 output channel manager.
 * Registration and removal copy the list under a lock and then swap in the new list. ConsumeItem
 * therefore reads a snapshot without locking, and a change never disturbs a loop already in
 * progress.
 */
using System;
using System.Linq;

using Obtarel.Pmu.Concentrator.DevicePipeline;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.C37_118.Consumers
{
    class AlvedexToC37118Transmitter : IConsumer<IRawPacket>, IStoppable
    {
        private readonly PmuLog Log;
        private readonly int _pmuId;
        private readonly object _registerLock = new object();
        /// <summary>
        /// A published list is replaced, never modified in place; readers just take the current
        /// reference.
        /// </summary>
        private System.Collections.Generic.List<C37118OutputChannelsManager> _outputChannels = new System.Collections.Generic.List<C37118OutputChannelsManager>();

        public AlvedexToC37118Transmitter(int pmuId)
        {
            Log = new PmuLog(pmuId, typeof(AlvedexToC37118Transmitter));
            _pmuId = pmuId;
        }

        public void RegisterOutputChannel(C37118OutputChannelsManager manager)
        {
            Log.Info("Registering ", manager, " for C37.118 output");

            lock (_registerLock)
            {
                var newList = _outputChannels.ToList();
                // Reference equality makes registering the same manager twice a no-op, and the
                // logged count stays unchanged.
                if (!newList.Any(c => ReferenceEquals(c, manager)))
                {
                    newList.Add(manager);
                    _outputChannels = newList;
                }
                Log.Info("PMU #", _pmuId, " now transmits to ", newList.Count, " output channels");
            }
        }

        public void UnregisterOutputChannel(C37118OutputChannelsManager manager)
        {
            Log.Info("Unregistering ", manager, " for C37.118 output");

            lock (_registerLock)
            {
                var newList = _outputChannels.ToList();
                // The list is only swapped when something was actually removed.
                if (newList.RemoveAll(c => ReferenceEquals(c, manager)) > 0)
                    _outputChannels = newList;
            }
        }

        public void ConsumeItem(IRawPacket item)
        {
            // Local copy, so a concurrent swap mid-loop cannot change the list being iterated.
            var outputChannels = _outputChannels;
            for (int i = 0; i < outputChannels.Count; i++)
            {
                outputChannels[i].ConsumePacket(item);
            }
        }

        public void Stop()
        {
        }
    }
}
