/*
 * A window that hosts the wizard steps supplied by an IStepsManager. Every step view is placed in
 * one container panel, and switching steps brings the current view to the front. Setting
 * CurrentStep runs the old step's pre-hide action and detaches its handlers, then runs the new
 * step's pre-show action, attaches handlers and refreshes the Back, Next and Finish buttons. Steps
 * change through the buttons or when the step itself raises StepChanged. Closing asks for
 * confirmation while the step is busy and then closes the steps manager.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Obtarel.WinForms.Extensions;
using Log4NetExt = Obtarel.Log4NetExt;

namespace Obtarel.Flash.Wizard
{
    public partial class FlashWizardForm : Form
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(FlashWizardForm));

        private readonly IStepsManager _stepsManager;

        /// <summary>
        /// This constructor leaves the steps manager unset. The Load handler returns before using
        /// it only when running in design mode.
        /// </summary>
        public FlashWizardForm()
        {
            Font = SystemFonts.MessageBoxFont;
            InitializeComponent();
        }

        public FlashWizardForm(IStepsManager stepsManager)
        {
            Font = SystemFonts.MessageBoxFont;
            InitializeComponent();
            _stepsManager = stepsManager;
            // Every view is added once, up front, so changing steps only changes z-order and never
            // adds or removes controls.
            _container.Controls.AddRange(StepsManager.ViewControls);
        }

        private IStepsManager StepsManager
        {
            get { return _stepsManager; }
        }

        private IWizardStep _currentStep;

        private IWizardStep CurrentStep
        {
            get { return _currentStep; }
            set
            {
                // Assigning the current step again does nothing, so its handlers are never
                // attached twice. The value must not be null, because DoPreShowAction is called on
                // it.
                if (!ReferenceEquals(_currentStep, value))
                {
                    if (_currentStep != null)
                    {
                        _currentStep.DoPreHideAction();
                        DetachHandlers(_currentStep);
                    }
                    _currentStep = value;
                    _currentStep.DoPreShowAction();
                    Log4NetExt.Info(Log, "Step changed: ", _currentStep.Name);
                    AttachHandlers(_currentStep);
                    DisplayCurrentStepView();
                }
            }
        }

        private void AttachHandlers(IWizardStep step)
        {
            step.ButtonsChanged += _currentStep_ButtonsChanged;
            step.StepChanged += _currentStep_StepChanged;
        }

        private void DetachHandlers(IWizardStep step)
        {
            step.ButtonsChanged -= _currentStep_ButtonsChanged;
            step.StepChanged -= _currentStep_StepChanged;
        }

        /// <summary>
        /// A step can move the wizard by itself. This goes through the same setter as the buttons,
        /// so pre-hide and pre-show run the same way.
        /// </summary>
        private void _currentStep_StepChanged(object sender, WizardStepEventArgs e)
        {
            CurrentStep = e.NextStep;
        }

        private void _currentStep_ButtonsChanged(object sender, EventArgs e)
        {
            DisplayCurrentStepView();
        }

        private void FlashWizard_Load(object sender, EventArgs e)
        {
            if (this.IsInDesignMode()) return;

            // The first element of Steps is where the wizard starts, and it must exist.
            CurrentStep = StepsManager.Steps[0];
        }

        private void DisplayCurrentStepView()
        {
            CurrentStep.StepView.BringToFront();
            // Back is hidden on the first step and disabled when the step has no previous step.
            // Finish is shown only on the last step.
            btnBack.Visible = !CurrentStep.IsFirstStep;
            btnBack.Enabled = CurrentStep.BackButton;
            btnNext.Enabled = CurrentStep.NextButton;
            btnFinish.Visible = CurrentStep.IsLastStep;
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            if (CurrentStep.PreviousStep != null)
            {
                CurrentStep = CurrentStep.PreviousStep;
            }
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            if (CurrentStep.NextStep != null)
            {
                CurrentStep = CurrentStep.NextStep;
            }
        }

        private void FlashWizard_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The dialog appears only while the step is busy. Answering No cancels the close and
            // leaves the steps manager untouched.
            if (CurrentStep.IsBusy && MessageBox.Show(this, Resources.ConfirmStopMsg, Resources.ConfirmStopTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                e.Cancel = true;
                return;
            }
            try
            {
                // An exception from Close is logged and not rethrown, so the form still closes.
                StepsManager.Close();
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        private void btnFinish_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var url = linkLabel1.Text;
            if (!url.StartsWith("http://"))
            {
                url = "http://" + url;
            }

            Process.Start(url);
        }
    }
}
