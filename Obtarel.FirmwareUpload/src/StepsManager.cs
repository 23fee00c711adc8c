/*
 * Builds the five pages of the firmware wizard and the steps that navigate between them. Each
 * step's back and next lambdas are evaluated on demand, and a null result means that direction is
 * unavailable. Control events call OnButtonsChanged so the wizard asks the lambdas again, and
 * upload success jumps straight to the reinit step. Close records the chosen file at the end of
 * the recent-files list in the settings.
 */
using System;
using System.Collections.Generic;
using Obtarel.Flash.Wizard;
using System.Windows.Forms;
using Obtarel.Core;
using System.IO;
using Obtarel.Connections;

namespace Obtarel.FirmwareUpload
{
    class StepsManager : IDisposable, IStepsManager
    {
        readonly StepWelcome _viewWelcome;
        readonly StepFileSelect _viewFile;
        readonly StepPrepare _viewPrepare;
        readonly StepStart _viewStartHex;
        readonly StepReinit _viewReinit;

        readonly SimpleWizardStep _stepWelcome;
        readonly SimpleWizardStep _stepFileSelect;
        readonly SimpleWizardStep _stepPrepare;
        readonly SimpleWizardStep _stepStartHex;
        readonly SimpleWizardStep _stepReinit;

        readonly Control[] _viewControls;
        readonly IWizardStep[] _steps;

        ProgrammerMode _mode;
        string _initialFilename;

        /// <summary>
        /// Set only by viewStartHex_Success and never cleared, so after a successful upload Next
        /// from the Start step stays open even if the continue box is unchecked.
        /// </summary>
        volatile bool _finishedSuccessfullyHex = false;

        public StepsManager(ProgrammerMode mode, string filename)
        {
            _mode = mode;
            _initialFilename = filename;

            _viewWelcome = new StepWelcome();
            _viewFile = new StepFileSelect(filename);
            _viewPrepare = new StepPrepare();
            // The lambda reads FileName when the loader settings ask for it, so the file chosen
            // later on the file page is used, not the one known at construction.
            _viewStartHex = new StepStart("Firmware loader",
                                          new PQLoaderSettings(() => _viewFile.FileName), false);
            _viewReinit = new StepReinit();

            // These lambdas name steps assigned further down; that works because they run only
            // after the constructor has finished.
            _stepWelcome = new SimpleWizardStep("Welcome",
                () => _viewWelcome,
                () => null,
                () => (ShouldPreventManualFileSelect() ? _stepPrepare : _stepFileSelect),
                () => true, () => false);

            // Next stays disabled until the combo box text names an existing file.
            _stepFileSelect = new SimpleWizardStep("FileSelect",
                () => _viewFile,
                () => _stepWelcome,
                () => FileInvalidOrMissing() ? null : _stepPrepare); //only proceed if file name exists

            // Back mirrors the Welcome step's skip, so the file page is bypassed in both
            // directions when it is not shown.
            _stepPrepare = new SimpleWizardStep("Prepare",
                () => _viewPrepare,
                () => (ShouldPreventManualFileSelect() ? _stepWelcome : _stepFileSelect),
                () => (_viewPrepare.cbContinue.Checked ? _stepStartHex : null)
            );

            // Back is blocked while the loader runs. Next opens after success, or when the
            // continue box is checked and the loader has stopped: checked while running gives
            // null, checked after stopping gives Reinit.
            _stepStartHex = new SimpleWizardStep("Start",
                () => _viewStartHex,
                () => HexLoaderRunning() ? null : _stepPrepare,
                () => _finishedSuccessfullyHex || (_viewStartHex.cbContinue.Checked && !HexLoaderRunning()) ? _stepReinit : null,
                SimpleWizardStep.AlwaysFalse, SimpleWizardStep.AlwaysFalse, _viewStartHex.Showing, _viewStartHex.Hiding, HexLoaderRunning);


            _stepReinit = new SimpleWizardStep("Reinit",
                                               () => _viewReinit,
                                               () =>
                                                   {
                                                       // Tells the upload page the user is coming back
                                                       // before the step switches to it.
                                                       _viewStartHex.UserReturningFromLastStep();
                                                       return _stepStartHex;
                                                   },
                                               () => null,
                                               () => false,
                                               () => true);

            _viewControls = new Control[]{_viewWelcome,
                                         _viewFile,
                                         _viewPrepare,
                                         _viewStartHex,
                                         _viewReinit};

            _steps = new IWizardStep[] { _stepWelcome,
                                          _stepFileSelect,
                                          _stepPrepare,
                                          _stepStartHex,
                                          _stepReinit
                                        };

            // Each handler only asks the affected step to re-evaluate its buttons; the conditions
            // themselves live in the lambdas above.
            _viewPrepare.cbContinue.CheckedChanged += viewPrepare_cbContinue_CheckedChanged;
            _viewStartHex.StateChanged += viewStartHex_StateChanged;
            _viewStartHex.Success += viewStartHex_Success;
            _viewStartHex.cbContinue.CheckedChanged += viewStartHex_cbContinue_CheckedChanged;
            _viewFile.cmbFilename.TextChanged += viewFile_cmbFilename_TextChanged;
        }

        /// <summary>
        /// True only when the ModeGo bit is set and the start-up filename names an existing file;
        /// in that case the file page is skipped.
        /// </summary>
        private bool ShouldPreventManualFileSelect()
        {
            return (_mode & ProgrammerMode.ModeGo) > 0 && 
                   !string.IsNullOrEmpty(_initialFilename) &&
                   File.Exists(_initialFilename);
        }

        /// <summary>
        /// Reads the combo box text directly, so it reflects the current entry; an empty text or an
        /// exception from File.Exists counts as invalid.
        /// </summary>
        private bool FileInvalidOrMissing()
        {
            string filename = _viewFile.cmbFilename.Text;
            if (string.IsNullOrEmpty(_viewFile.cmbFilename.Text))
            {
                return true;
            }
            try
            {
                return !(File.Exists(filename));
            }
            catch
            {
                return true;
            }
        }

        void viewPrepare_cbContinue_CheckedChanged(object sender, EventArgs e)
        {
            _stepPrepare.OnButtonsChanged();
        }

        void viewStartHex_cbContinue_CheckedChanged(object sender, EventArgs e)
        {
            _stepStartHex.OnButtonsChanged();
        }

        void viewStartHex_Success(object sender, EventArgs e)
        {
            // The flag is set before the step change so that the Start step's next condition
            // already holds when it is evaluated.
            _finishedSuccessfullyHex = true;
            _stepStartHex.OnStepChanged(_stepReinit);
        }

        void viewStartHex_StateChanged(object sender, EventArgs e)
        {
            _stepStartHex.OnButtonsChanged();
        }

        private void viewFile_cmbFilename_TextChanged(object sender, EventArgs e)
        {
            _stepFileSelect.OnButtonsChanged();
        }

        #region IStepsManager Members

        public Control[] ViewControls
        {
            get { return _viewControls; }
        }

        public IWizardStep[] Steps
        {
            get { return _steps; }
        }

        #endregion

        #region Conditions

        private bool HexLoaderRunning()
        {
            return _viewStartHex.Running;
        }

        /// <summary>
        /// True only when a version number can be read from the file name and it is below 10; names
        /// that cannot be parsed give false.
        /// </summary>
        private bool ShouldDisplayPrepareHelp()
        {
            var version = 0;
            if (!TryParse(_viewFile.FileName, out version))
            {
                return false;
            }

            return version < 10;
        }

        /// <summary>
        /// Example: "IncZwPQ.v002.118.hex" loses its extension to "IncZwPQ.v002.118", the text
        /// after ".v" is "002.118", and the text before the next dot is "002", giving 2. A name
        /// like "X.v12.hex" fails because no dot follows the digits.
        /// </summary>
        private bool TryParse(string filename, out int version)
        {
            /*
             * Filename usually looks like this: IncZwPQ.v002.118.hex
             * We do quick parsing...
             */

            version = 0;
            try
            {
                var name = filename;
                // This check runs on the full path; the same test is repeated below on the bare
                // name, where ".v" at index 0 or too near the end is rejected.
                if (name == null || name.IndexOf(".v") <= 0)
                {
                    return false;
                }
                name = Path.GetFileNameWithoutExtension(name);

                var start = 0;
                start = name.IndexOf(".v");
                if (start <= 0 || start > name.Length - 2)
                {
                    return false;
                }
                name = name.Substring(start + 2);

                start = name.IndexOf(".");
                if (start < 1)
                {
                    return false;
                }

                name = name.Substring(0, start);
                if (!int.TryParse(name, out version))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Remove then Add moves an existing entry to the end of the list, so the newest file is
        /// always last. The name is stored even when empty, but LoadFilenameCombo skips empty
        /// entries when it reads the list.
        /// </summary>
        public void Close()
        {
            string filename = _viewFile.FileName;
            var s = SettingsHelper<FirmwareUpload.Settings>.Current;
            if (s.RecentFiles.Contains(filename))
            {
                s.RecentFiles.Remove(filename);
            }
            s.RecentFiles.Add(filename);
            SettingsHelper<FirmwareUpload.Settings>.Save();
        }

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Each page is disposed on its own and any exception is swallowed, so one failing control
        /// does not stop the rest. The finalizer path disposes nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var control in _viewControls)
                {
                    try
                    {
                        control.Dispose();
                    }
                    catch
                    {
                    }
                }

                GC.SuppressFinalize(this);
            }
        }

        ~StepsManager()
        {
            Dispose(false);
        }

        #endregion

    }
}
