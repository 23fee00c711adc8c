/*
 * Writes a table to the device one row at a time through the sequential transfer base, with one
 * command per row starting at row 0. A row counts as written only when the reply echoes its table
 * ID and row and was parsed successfully. A failure is reported as Unsupported, with a message
 * naming the row that failed.
 */
using Obtarel.Extensions;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;
using System.Collections.Generic;

namespace Obtarel.Weld.Communication.StateMachines
{
    internal class WriteTableFSM : MultipleTransferFSM<WriteTableCommand, WriteTableResponse, WriteTableResponse>
    {
        private readonly ITable _table;

        public WriteTableFSM(ITable table, int timeoutMs) : base(timeoutMs)
        {
            _table = table;
        }

        protected override IEnumerable<WriteTableCommand> GetCommands()
        {
            byte rowNo = 0;
            var rows = _table.Rows;
            while (rowNo < rows.Length)
            {
                yield return new WriteTableCommand(_table, rowNo);
                rowNo++;
            }
        }

        protected override bool ResponseMatchesSentCommand(WriteTableCommand command, WriteTableResponse response)
        {
            if (response.TableID != command.TableId || response.TableRow != command.TableRow)
                return false;
            if (response.Type != Parsing.ParserResultType.Success)
                return false;
            return true;
        }

        protected override Async.ProcedureResult<WriteTableResponse> GetFinalResult(bool success, WriteTableCommand lastCommand, Threading.ResultWrapper<WriteTableResponse> lastResponse)
        {
            if (!success)
            {
                var result = new Async.ProcedureResult<WriteTableResponse>(Async.PRType.Unsupported, lastResponse.Value);
                result.ErrorInfo.ShortMessage = "Unable to send table {0}, row no. {1}."
                    .FormatWith(lastCommand.TableId, lastCommand.TableRow + 1);
                // Row numbers in the message are 1-based: a failure at TableRow 5 reads "row no.
                // 6" and, because 5 is above 4, also adds the note about the five-entry limit.
                if (lastCommand.TableRow > 4)
                {
                    // these devices don't support more than 5, let's inform the user this is a known bug
                    result.ErrorInfo.ShortMessage += " This device doesn't support more than 5 entries per table. Check if you have the latest firmware version.";
                }
                return result;
            }
            // Success returns the reply to the last row written.
            return Async.ProcedureResult.Create(Async.PRType.Success, lastResponse.Value);
        }
    }
}
