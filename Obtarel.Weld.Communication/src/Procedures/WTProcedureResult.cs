/*
 * Outcome of a write-table procedure: success, or which step failed.
 */
namespace Obtarel.Weld.Communication.Procedures
{
    public enum WTProcedureResult
    {
        Undefined,
        Success,
        CouldNotClearTable,
        CouldNotWriteTable
    }
}
