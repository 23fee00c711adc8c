/*
 * Watches SD card status reports and real-time packets and logs or alerts on what they show. The
 * status object passed in becomes _previous, a mutable record of the last report.
 * ConsumeItem(ISdCardStatus) compares each new report with it to pick a log level, then copies the
 * fields across. ConsumeItem(IRawPacket) measures how many frames the card holds and writes that
 * span to MemoryUsed. Reset user commands become device commands through the dispatcher.
 */
namespace Obtarel.Pmu.Concentrator.SdCard.Consumers
{
	using System;
	using Obtarel.Connections.Commands;
	using Obtarel.Pmu.Concentrator.PmuState;
	using Obtarel.Pmu.Concentrator.SdCard.Commands;
	using Obtarel.Pmu.Concentrator.SdCard.Messages;
	using Obtarel.Pmu.Entities;
	using Obtarel.Pmu.Messages;
	using Obtarel.Pmu.Remoting.UserCommands;
	using Obtarel.Threading;

	internal class SdInfoAlerter : IConsumer<ISdCardStatus>, IStoppable, IConsumer<ResetSdCardUserCommand>, IConsumer<IRawPacket>
	{
		private readonly IPmuContext _ctx;
		private readonly ISdCardStatusInternal _previous;
		private readonly PmuLog Log;
		private readonly ICommandDispatcher _commandDispatcher;

		public SdInfoAlerter(ISdCardStatusInternal sdCardStatus,IPmuContext context, ICommandDispatcher commandDispatcher)
		{
			context.ThrowIfNull( "context" );
			sdCardStatus.ThrowIfNull( "sdCardStatus" );
			_ctx = context;
			_previous = sdCardStatus;
			_commandDispatcher = commandDispatcher;
			Log = _ctx.CreateLogger( "SdInfoAlerter" );
		}

		public void ConsumeItem( ISdCardStatus item )
		{
			try
			{
				// When the stored state says no hardware and this report is OK, it is logged as a
				// first connection without being compared.
				if (!_previous.SdHardwareExists && item.StorageStatus==StorageStatus.StorageOk)
				{
					LogFirstConnect(item);
				}
				else if ( IsStatusChanged( _previous, item ) )
				{
					LogWarning( item );
				}
				else
				{
					LogInfo( item );
				}
			}
			catch ( System.Exception e )
			{
				Log.Error( e );
			}
			// Sits outside the try, so _previous is updated even when logging throws and the next
			// report is compared with this one.
			Update( item );
		}

		public void ConsumeItem(IRawPacket item)
		{
			if (!item.IsRealTime() || item.DataFrames.Length == 0)
			{
				return;
			}
			var counter = item.Timestamp.MessageCounter;
			// A counter behind the oldest card frame would give a negative span, so the packet is
			// ignored.
			if (counter < _previous.OldestReportedCardFrame)
			{
				return;
			}

			// Example: previous MemoryUsed 90000 gives a limit of 30000; counter 100000 with
			// oldest frame 80000 gives 20000, which triggers the error and SMS.
			long freeFrames = counter - _previous.OldestReportedCardFrame;
			if (_previous.MemoryUsed!=null && _previous.MemoryUsed>16000 &&  freeFrames < _previous.MemoryUsed/3)
			{
			    var problemMessage = string.Format("SD card usage decreased! Current frame: {0:0}, Oldest SD frame: {1:0}",
					counter, _previous.OldestReportedCardFrame);
				Log.Error(problemMessage);
                AlarmNotifier.SendAdminSMS(AlarmType.Warning, item.PmuId.Yield(), problemMessage);
            }
			// The span becomes the baseline for the next packet; Update never touches MemoryUsed,
			// so only this line keeps it current.
			_previous.MemoryUsed = counter - _previous.OldestReportedCardFrame;
		}

		private void Update( ISdCardStatus item )
		{
			_previous.LastError = item.LastError;
			_previous.OldestReportedCardFrame = item.OldestReportedCardFrame;
			_previous.SdHardwareExists = item.SdHardwareExists;
			_previous.StorageStatus = item.StorageStatus;
			_previous.TotalNumberOfErrors = item.TotalNumberOfErrors;
			_previous.CardCapacity = item.CardCapacity;
		}

		private bool IsStatusChanged(ISdCardStatus previous, ISdCardStatus newStatus)
		{
			// && binds tighter than ||, so this is a non-OK status that differs from the last one,
			// a changed error text, or a changed error count; a return to OK alone does not count.
			return newStatus.StorageStatus != StorageStatus.StorageOk
						&& newStatus.StorageStatus != previous.StorageStatus
						|| newStatus.LastError != previous.LastError
						|| newStatus.TotalNumberOfErrors != previous.TotalNumberOfErrors;
		}

		private void LogWarning(ISdCardStatus status)
		{
			Log.Error( "SD INFO CHANGED!", Environment.NewLine, string.Concat(GetCurrentAndPrevious(status)));
		}

		private void LogInfo(ISdCardStatus status)
		{
			Log.Info( GetCurrentAndPrevious(status) );
		}

		private string[] GetCurrentAndPrevious(ISdCardStatus status)
		{
			// The caller joins the parts, so the previous state appears on a second line indented
			// by 39 spaces.
			return new[] {
				"SD STATUS", GetInfoMsg(status),
				Environment.NewLine, new String(' ', 39),
				"PREVIOUS", GetInfoMsg(_previous)
			};
		}

		private void LogFirstConnect(ISdCardStatus item)
		{
			Log.Info(GetInfoMsg(item) + " [First SD info after Obtarel.Logger restart]");
		}

		private string GetInfoMsg(ISdCardStatus status)
		{
			// Argument 1 prints the status code as two hex digits before argument 0, its name
			// padded to 16; a null LastError prints as empty.
			return string.Format( ": 0x{1:X2} ( {0,-16}), Total errors: {2:000}, Oldest SD frame: {3:0000000000}, Last error: \"{4}\"",
				status.StorageStatus, (int) status.StorageStatus, status.TotalNumberOfErrors, status.OldestReportedCardFrame, (status.LastError ?? ""));
		}

		public void Stop()
		{
		}

		public void ConsumeItem(ResetSdCardUserCommand item)
		{
			// Sent only when the target is an online Obtarel PMU; otherwise the request is
			// dropped.
			if ( _ctx.TargetMode.IsOnlineObtarelPmu())
			{
				_commandDispatcher.SendRequest(new ResetSdCardCommand());
			}
		}
	}
}
