/*
 * The wizard's steps, with the first used as the start, their view controls, and a close call.
 */
using System;
using System.Windows.Forms;

namespace Obtarel.Flash.Wizard
{
    public interface IStepsManager : IDisposable
    {
        IWizardStep[] Steps { get; }
        Control[] ViewControls { get; }
        void Close();
    }
}
