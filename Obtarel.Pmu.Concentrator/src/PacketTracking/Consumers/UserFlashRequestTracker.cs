/*
 * Keeps the missing ranges that a user asked to download for one PMU, in a MissingRangesTracker
 * created with low priority. Every IMissingRangesTracker member passes straight to that inner
 * tracker. ConsumeItem turns user commands into ranges added to it or into clearing all of them.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking.Consumers
{
	using Obtarel.Collections;
	using Obtarel.Pmu.Entities;
	using System;
	using Obtarel.Threading;
	using Obtarel.Pmu.Remoting.UserCommands;

    /// <summary>
    /// Tracks the missing collection range in the memory for an user, and decrease as data is read from the PMU.
    /// </summary>
    internal class UserFlashRequestTracker : IMissingRangesTracker, IConsumer<IPacketTrackingUserCommand>
	{
		private readonly int _pmuId;
		private readonly IMissingRangesTracker _missingRanges;
		private readonly object _lock = new object();
		
		public UserFlashRequestTracker(int pmuId, ISdMemoryStatusInternal memoryStatus, IMissingRangesSource missingRangesSource)
		{
			_pmuId = pmuId;
			// The inner tracker gets the same Low priority that Priority reports.
			_missingRanges = MissingRangesTracker.Create(pmuId, RequestPriority.Low, memoryStatus, missingRangesSource);
		}

		/// <summary>
		/// Fixed at Low; it is never changed after construction.
		/// </summary>
		public RequestPriority Priority { get; } = RequestPriority.Low;

		public IStatusRange<IRangeRequestInfo> GetNextMissingRange()
		{
			return _missingRanges.GetNextMissingRange();
		}
		public bool IsMemoryStatusKnown => _missingRanges.IsMemoryStatusKnown;
		public long NumberOfMissingPackets => _missingRanges.NumberOfMissingPackets;
		public void AddMissingRange(Range<uint> range, IRangeRequestInfo info)
		{
			_missingRanges.AddMissingRange(range, info);
		}
		public void RemoveMissingRange(Range<uint> range, Fps fps)
		{
			_missingRanges.RemoveMissingRange(range, fps);
		}
		public void RemoveAllMissingRanges()
		{
			_missingRanges.RemoveAllMissingRanges();
		}
		public bool ContainsMissingItems => _missingRanges.ContainsMissingItems;

		public void ConsumeItem(IPacketTrackingUserCommand item)
		{
			// A request is converted to a status range, and its range and status are added as one
			// missing range.
			if (item is RequestMissingRangesUserCommand request)
			{
				var statusRange = request.ToStatusRange();
				AddMissingRange(statusRange.Range, statusRange.Status);
			}
			else if (item is CancelMissingRangesRequestUserCommand)
			{
				// Cancelling clears every range in this tracker; any other command type is
				// ignored.
				RemoveAllMissingRanges();
			}
		}

		/// <summary>
		/// Stopping does nothing; the inner tracker keeps its ranges.
		/// </summary>
		public void Stop()
		{

		}
	}
}
