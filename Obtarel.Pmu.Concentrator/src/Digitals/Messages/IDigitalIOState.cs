/*
 * Read-only view of digital input and output switch states with a change counter. The internal
 * writable view lets the owner replace the state collections and increase or set the counter.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.Digitals.Messages
{
    public interface IDigitalIOState
    {
        int ChangeCounter { get; }
        IIndexable<SwitchState> Inputs { get; }
        IIndexable<SwitchState> Outputs { get; }
    }

    internal interface IDigitalIOStateInternal : IDigitalIOState
    {
        new IIndexable<SwitchState> Inputs { get; set; }
        new IIndexable<SwitchState> Outputs { get; set; }
        int IncreaseChangeCounter();
        void SetChangeCounter(int newValue);
    }
}
