/*
 * Defines one wizard step as the form uses it: its view, button states, first and last flags, show
 * and hide hooks, busy state and neighbours. It also has events that ask the form to switch to
 * another step or refresh its buttons. WizardStepEventArgs carries the step to switch to.
 */
using System;
using System.Windows.Forms;

namespace Obtarel.Flash.Wizard
{
    public interface IWizardStep
    {
        string Name { get; }
        UserControl StepView { get; }
        bool BackButton { get; }
        bool NextButton { get; }
        bool IsFirstStep { get; }
        bool IsLastStep { get; }

        void DoPreShowAction();
        void DoPreHideAction();
        bool IsBusy { get; }
        event EventHandler<WizardStepEventArgs> StepChanged;
        event EventHandler ButtonsChanged;

        IWizardStep NextStep { get; }
        IWizardStep PreviousStep { get; }
    }

    public class WizardStepEventArgs : EventArgs
    {
        private readonly IWizardStep _nextStep;
        public IWizardStep NextStep { get { return _nextStep; } }

        public WizardStepEventArgs(IWizardStep nextStep)
        {
            _nextStep = nextStep;
        }
    }
}
