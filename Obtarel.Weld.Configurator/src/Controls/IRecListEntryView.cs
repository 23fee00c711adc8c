/*
 * Disposable view contract: a settable record, with read-only id and description.
 */
using System;


namespace Obtarel.Weld.Configurator.Controls
{
    internal interface IRecListEntryView : IDisposable
    {
        object Record { get; set; }
        string RecId { get; }
        string RecDescription{ get; }
    }
}
