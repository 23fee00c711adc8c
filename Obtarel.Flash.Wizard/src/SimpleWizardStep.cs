/*
 * Implements IWizardStep from delegates, so each property is recomputed from its delegate on every
 * read rather than stored. The constructor chain fills in omitted arguments: AlwaysFalse for the
 * first, last and busy flags, and DoNothing for the show and hide hooks. The bool overloads wrap
 * their constants in lambdas. Owners raise StepChanged and ButtonsChanged through the public
 * OnStepChanged and OnButtonsChanged methods.
 */
using System;
using System.Windows.Forms;

namespace Obtarel.Flash.Wizard
{
    public class SimpleWizardStep : IWizardStep
    {
        private readonly string _name;
        /// <summary>
        /// Because previous and next are delegates evaluated on each read, a step can name a
        /// neighbour that was created after it.
        /// </summary>
        private readonly Func<UserControl> _currentControl;
        private readonly Func<IWizardStep> _previous;
        private readonly Func<IWizardStep> _next;
        private readonly Func<bool> _isFirstStep;
        private readonly Func<bool> _isLastStep;
        private readonly Action _preShow;
        private readonly Action _preHide;
        private readonly Func<bool> _isBusy;

        public static bool AlwaysFalse()
        {
            return false;
        }

        public static void DoNothing()
        {
        }

        /// <summary>
        /// A step built this way is neither first nor last. The form therefore shows Back and keeps
        /// Finish hidden.
        /// </summary>
        public SimpleWizardStep(string name, Func<UserControl> currentControl, Func<IWizardStep> previous, Func<IWizardStep> next)
            : this(name, currentControl, previous, next, AlwaysFalse, AlwaysFalse)
        {
        }

        /// <summary>
        /// The lambdas capture the bool arguments, so these flags never change after construction.
        /// </summary>
        public SimpleWizardStep(string name, Func<UserControl> currentControl, Func<IWizardStep> previous, Func<IWizardStep> next, bool isFirstStep, bool isLastStep)
            : this(name, currentControl, previous, next, () => isFirstStep, () => isLastStep)
        {
        }

        public SimpleWizardStep(string name, Func<UserControl> currentControl, Func<IWizardStep> previous, Func<IWizardStep> next, Func<bool> isFirstStep, Func<bool> isLastStep)
            : this(name, currentControl, previous, next, isFirstStep, isLastStep, DoNothing, DoNothing)
        {
        }

        public SimpleWizardStep(string name, Func<UserControl> currentControl, Func<IWizardStep> previous, Func<IWizardStep> next, bool isFirstStep, bool isLastStep, Action preShowAction, Action preHideAction)
            : this(name, currentControl, previous, next, () => isFirstStep, () => isLastStep, preShowAction, preHideAction)
        {
        }

        /// <summary>
        /// Without an isBusy delegate the step is never busy, so closing the form asks no question.
        /// </summary>
        public SimpleWizardStep(string name, Func<UserControl> currentControl, Func<IWizardStep> previous, Func<IWizardStep> next, Func<bool> isFirstStep, Func<bool> isLastStep, Action preShowAction, Action preHideAction)
            :this(name, currentControl, previous, next, isFirstStep, isLastStep, preShowAction, preHideAction, AlwaysFalse)
        {
        }

        /// <summary>
        /// No argument is checked for null. A null delegate fails only when the property or hook
        /// that uses it is read or called.
        /// </summary>
        public SimpleWizardStep(string name, Func<UserControl> currentControl, Func<IWizardStep> previous, Func<IWizardStep> next, Func<bool> isFirstStep, Func<bool> isLastStep, Action preShowAction, Action preHideAction, Func<bool> isBusy)
        {
            _name = name;
            _currentControl = currentControl;
            _previous = previous;
            _next = next;
            _isFirstStep = isFirstStep;
            _isLastStep = isLastStep;
            _preShow = preShowAction;
            _preHide = preHideAction;
            _isBusy = isBusy;
        }

        public string Name
        {
            get { return _name; }
        }

        public UserControl StepView
        {
            get
            {
                return _currentControl();
            }
        }

        /// <summary>
        /// Back is enabled exactly when the previous delegate returns a step at the moment of
        /// reading.
        /// </summary>
        public bool BackButton
        {
            get
            {
                return _previous() != null;
            }
        }

        public bool NextButton
        {
            get
            {
                return _next() != null;
            }
        }

        public bool IsFirstStep
        {
            get { return _isFirstStep(); }
        }

        public bool IsLastStep
        {
            get { return _isLastStep(); }
        }

        public event EventHandler<WizardStepEventArgs> StepChanged;

        /// <summary>
        /// When FlashWizardForm is subscribed, the form switches to nextStep. That switch runs this
        /// step's pre-hide action and detaches the form's handlers from it.
        /// </summary>
        public void OnStepChanged(IWizardStep nextStep)
        {
            var evt = StepChanged;
            if (evt != null)
            {
                evt(this, new WizardStepEventArgs(nextStep));
            }
        }

        public event EventHandler ButtonsChanged;

        /// <summary>
        /// Makes a subscribed form re-read the button and first/last properties, which re-runs
        /// their delegates.
        /// </summary>
        public void OnButtonsChanged()
        {
            var evt = ButtonsChanged;
            if (evt != null)
            {
                evt(this, EventArgs.Empty);
            }
        }

        public void DoPreShowAction()
        {
            _preShow();
        }

        public void DoPreHideAction()
        {
            _preHide();
        }

        /// <summary>
        /// NextStep and NextButton each call the delegate separately, so it runs once for every
        /// read of either property.
        /// </summary>
        public IWizardStep NextStep
        {
            get { return _next(); }
        }

        public IWizardStep PreviousStep
        {
            get { return _previous(); }
        }

        /// <summary>
        /// FlashWizardForm reads this when closing and asks for confirmation only while it returns
        /// true.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy(); }
        }
    }
}
