/*
 * Carries the event data for a PMU mode change: the context and its new mode. The context is fixed
 * at construction, while handlers can reassign NewMode.
 */
using System;
using Obtarel.Pmu.Entities;


namespace Obtarel.Pmu.Concentrator.PmuState.Consumers
{
    /// <summary>
    /// Class for <see cref="IPmuContext.PmuModeChanged"/> event args
    /// </summary>
    public class ContextChangeEventArgs : EventArgs
    {
        private readonly IPmuContext _pmuContext;
        private PmuMode _newMode;

        public IPmuContext PmuContext { get { return _pmuContext; } }

        public PmuMode NewMode { get { return _newMode; } set { _newMode = value; } }

        public ContextChangeEventArgs(IPmuContext ctx, PmuMode newMode)
        {
            _pmuContext = ctx;
            _newMode = newMode;
        }

    }
}
