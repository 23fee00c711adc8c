/*
 * A firmware-upload wizard window that builds its step sequence from a programmer mode and a file
 * name, then sets its own font and title.
 */
using System.Drawing;
using System.Windows.Forms;
using Obtarel.Core;
using Obtarel.Flash.Wizard;
using Obtarel.WinForms;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    public class PrintingUnitFirmwareUploadForm : FlashWizardForm
    {
        /// <summary>
        /// With no arguments, the wizard starts in ProgrammerMode.Undefined with an empty file
        /// name.
        /// </summary>
        public PrintingUnitFirmwareUploadForm()
            : this(ProgrammerMode.Undefined, "")
        {
        }

        public PrintingUnitFirmwareUploadForm(ProgrammerMode mode, string filename)
            : base(CreateStepsManager(mode, filename))
        {
            Font = new Font("Trebuchet MS", 9F, FontStyle.Regular);
            Text = Resource.FlashProgrammerAppName + " " + Application.ProductVersion;
        }

        /// <summary>
        /// This is static because the base constructor argument is evaluated before the instance
        /// exists. Settings are loaded first so that steps such as StepDetectUnit can read
        /// SettingsHelper&lt;Settings&gt;.Current.
        /// </summary>
        private static IStepsManager CreateStepsManager(ProgrammerMode mode, string filename)
        {       
            SettingsHelper<Settings>.Load(true);
            return new StepsManager(mode, filename);
        }
}
}
