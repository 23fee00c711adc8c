/*
 * Builds the three pages of the printing-unit wizard (Welcome, Detect unit, Start) and the steps
 * that navigate between them, after the pattern of the firmware upload wizard. Next from the
 * detect page opens only once a unit is selected; a double-click on a unit goes straight to Start.
 * The loader settings read the hex file and the selected unit when the upload asks for them.
 */
using System;
using System.Windows.Forms;
using Obtarel.Core;
using Obtarel.Flash.Wizard;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Obtarel.Weld.PrintingUnit.FwUpload.Tests")]

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    class StepsManager : IStepsManager
    {
        readonly StepWelcome _viewWelcome;
        readonly StepDetectUnit _viewDetectUnit;
        readonly StepStart _viewStart;

        readonly SimpleWizardStep _stepWelcome;
        readonly SimpleWizardStep _stepDetectUnit;
        readonly SimpleWizardStep _stepStart;

        readonly Control[] _viewControls;
        readonly IWizardStep[] _steps;

        readonly string _filename;

        public StepsManager(ProgrammerMode mode, string filename)
        {
            _filename = filename;

            _viewWelcome = new StepWelcome();
            _viewDetectUnit = new StepDetectUnit();
            _viewStart = new StepStart("Firmware loader",
                new BasicFlashSettings(() => _filename, () => _viewDetectUnit.SelectedUnit), false);

            _stepWelcome = new SimpleWizardStep("Welcome",
                () => _viewWelcome,
                () => null,
                () => _stepDetectUnit,
                () => true, () => false);

            _stepDetectUnit = new SimpleWizardStep("DetectUnit",
                () => _viewDetectUnit,
                () => _stepWelcome,
                () => _viewDetectUnit.SelectedUnit != null ? _stepStart : null,
                SimpleWizardStep.AlwaysFalse, SimpleWizardStep.AlwaysFalse, _viewDetectUnit.OnShown, _viewDetectUnit.OnHidden);

            _stepStart = new SimpleWizardStep("Start",
                () => _viewStart,
                () => _viewStart.Running ? null : _stepDetectUnit,
                () => null,
                SimpleWizardStep.AlwaysFalse, () => true, _viewStart.Showing, _viewStart.Hiding, () => _viewStart.Running);

            _viewControls = new Control[] { _viewWelcome, _viewDetectUnit, _viewStart };
            _steps = new IWizardStep[] { _stepWelcome, _stepDetectUnit, _stepStart };

            _viewDetectUnit.SelectedUnitChanged += (s, e) => _stepDetectUnit.OnButtonsChanged();
            _viewDetectUnit.UnitDoubleClicked += unit => _stepDetectUnit.OnStepChanged(_stepStart);
            _viewStart.StateChanged += (s, e) => _stepStart.OnButtonsChanged();
        }

        public Control[] ViewControls
        {
            get { return _viewControls; }
        }

        public IWizardStep[] Steps
        {
            get { return _steps; }
        }

        /// <summary>
        /// Records the uploaded file at the end of the recent-files list and saves the settings.
        /// </summary>
        public void Close()
        {
            var s = SettingsHelper<Settings>.Current;
            if (!string.IsNullOrEmpty(_filename))
            {
                s.RecentFiles.Remove(_filename);
                s.RecentFiles.Add(_filename);
            }
            SettingsHelper<Settings>.Save();
        }

        public void Dispose()
        {
            foreach (var control in _viewControls)
                control.Dispose();
        }
    }
}
