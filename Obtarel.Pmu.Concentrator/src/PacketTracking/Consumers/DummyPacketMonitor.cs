/*
 * Null-object IPacketMonitor shared through Instance. It never reports missing items,
 * StopFlashPacketsDownload does nothing, and its two events fire only when a subclass calls the
 * protected raisers.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking.Consumers
{
    using Commands;
    using Messages;
    using Obtarel.Collections;
    using Obtarel.Pmu.Entities;
    using System;

	public class DummyPacketMonitor : IPacketMonitor
	{
		public static readonly DummyPacketMonitor Instance = new DummyPacketMonitor();

		public bool ContainsMissingItems => false;
		public void StopFlashPacketsDownload()
		{
		}

        /// <summary>
        /// Raised when OldItemRequested.
        /// </summary>
        public event Action<Range<uint>, Fps> MissingRangeRequested;

	    protected virtual void OnMissingRangeRequested(Range<uint> r, Fps f)
	    {
            MissingRangeRequested?.Invoke(r, f);
	    }

        /// <summary>
        /// Raised when OnlyCurrentItemsRequested.
        /// </summary>
	    public event EventHandler OnlyCurrentItemsRequested;

	    /// <summary>
	    /// This parameterless overload raises OnlyCurrentItemsRequested, not MissingRangeRequested.
	    /// </summary>
	    protected virtual void OnMissingRangeRequested()
	    {
	        OnlyCurrentItemsRequested?.Invoke(this, EventArgs.Empty);
	    }
	}
}
