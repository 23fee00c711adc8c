/*
 * Writes a set of tables to a device. It first sends one Clear Table request, then sends one Write
 * Table request per table in array order. Each table's rows are cut to the device's maximum for
 * that table ID. The state wrapper reads progress and a per-table prefix through captured locals,
 * so every state a sender reports is relabelled with the current table. Any failure or cancel
 * stops the sequence and returns a WTProcedureResult code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Connections.PortProviders;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;
using log4net;

namespace Obtarel.Weld.Communication.Procedures
{
	public class WriteTableProcedure : AsyncProcedureBase<WTProcedureResult>
	{
		private readonly IPortProvider _portProvider;
		private readonly ITable[] _tables;
		private readonly object _cancelLock = new object();

		public WriteTableProcedure(IEnumerable<ITable> tables, IPortProvider portProvider)
			: base(portProvider)
		{
			// Tables are copied to an array when the procedure is constructed, so later changes to
			// the source sequence are not sent.
			_tables = tables.ToArray();
			_portProvider = portProvider;
		}

		protected override async Task<ProcedureResult<WTProcedureResult>> GetResultAsyncInternal(
			Action<IStateInfo> stateChangeListener,
			INotifyPort port,
			DeviceInfo deviceInfo)
		{
			decimal progress = 0;
			var stateInfoPrefix = "";
			IStateInfo capturedState = null;
			Action<IStateInfo> stateListenerWrapper =
				state =>
				{
					// Each state a sender reports is rebuilt with the current prefix and this
					// procedure's progress. The sender's own progress value is dropped.
					capturedState = new StateInfo(stateInfoPrefix + state.Name, progress);
					stateChangeListener(capturedState);
				};

			stateListenerWrapper(new StateInfo("Sending 'Clear Table' request...", 0));
			using (var clearTableSender = new ClearTableSender(port))
			{
				if (ShouldCancel(clearTableSender))
				{
					return new ProcedureResult<WTProcedureResult>(
						PRType.Cancelled,
						WTProcedureResult.Undefined);
				}

				var wResult = await clearTableSender.GetResultAsync(stateListenerWrapper);
				// A step fails if the transfer is not OK or the parsed reply is not OK. A good
				// transfer with a bad reply is reported as GotResultButError, and other failures
				// keep their own type.
				if (wResult.Type != PRType.OK || wResult.Value.Type != ParserResultType.OK)
				{
					return new ProcedureResult<WTProcedureResult>(
						wResult.Type == PRType.OK ? PRType.GotResultButError : wResult.Type,
						WTProcedureResult.CouldNotClearTable,
						wResult.ErrorInfo
							   .ChangeStateInfo(capturedState)
							   .PrependProcedureName(GetType().Name));
				}
			}

			// This call bypasses the wrapper, so capturedState still holds the last Clear Table
			// state.
			stateChangeListener(new StateInfo("Sending 'Write Table' requests...", 0));
			var tables = _tables;
			var tablesCount = (decimal) tables.Length;
			// With zero tables the loop is skipped, and the procedure still ends OK after the
			// clear.
			if (tables.Length == 0)
			{
				Log.Info("Nothing to send (all tables empty)");
			}

			var capability = CapabilitiesFactory.CreateFor(deviceInfo);
			for (int i = 0; i < tables.Length; ++i)
			{
				var table = tables[i];
				// Progress is set before each send. With 4 tables it is 25, 50, 75 and 100, so it
				// reaches 100 when the last table starts.
				progress = (Convert.ToDecimal(i + 1)/tablesCount)*(Convert.ToDecimal(100.0));
				stateInfoPrefix = String.Format("Sending table ID {0} ({1} of {2})",
					table.ID,
					i + 1,
					tables.Length);
				stateListenerWrapper(new StateInfo(String.Empty, progress));

				var maximumTableTransferCount = capability.Comm_GetMaximumTableTransferCount(table.ID);

				// A table with more rows than allowed is cut down. For example, a limit of 50 on
				// 80 rows sends only the first 50.
				table = new Table(
					table.ID, 
					table.Rows.Take(maximumTableTransferCount));

				using (var wtSender = new WriteTableSender(table, port))
				{
					if (ShouldCancel(wtSender))
					{
						return new ProcedureResult<WTProcedureResult>(
							PRType.Cancelled,
							WTProcedureResult.Undefined);
					}

					var wtResult = await wtSender.GetResultAsync(stateListenerWrapper);
					if (wtResult.Type != PRType.OK || wtResult.Value.Type != ParserResultType.OK)
					{
						return new ProcedureResult<WTProcedureResult>(
							wtResult.Type == PRType.OK ? PRType.GotResultButError : wtResult.Type,
							WTProcedureResult.CouldNotWriteTable,
							wtResult.ErrorInfo
									.ChangeStateInfo(capturedState)
									.PrependProcedureName(GetType().Name));
					}
				}
			}

			// The final state goes straight to the caller with progress 100.
			stateChangeListener(new StateInfo("Procedure finished", 100));
			return new ProcedureResult<WTProcedureResult>(
				PRType.OK,
				WTProcedureResult.Success);
		}
	}
}
