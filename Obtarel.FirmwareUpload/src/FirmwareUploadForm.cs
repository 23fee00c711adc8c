/*
 * Builds the firmware upload wizard window by loading saved settings and passing a steps manager
 * for the chosen mode and file to the wizard base form. When the window loads it shows a notice if
 * the USB driver setup has not finished, and the title bar shows the application name followed by
 * its version.
 */
using System.Windows.Forms;

using Obtarel.Flash.Wizard;

// ReSharper disable once CheckNamespace
namespace Obtarel.FirmwareUpload
{
    public class FirmwareUploadForm : FlashWizardForm
    {
        /// <summary>
        /// Starts the wizard with mode Undefined and an empty file name.
        /// </summary>
        public FirmwareUploadForm() : this(ProgrammerMode.Undefined, "")
        {
        }

        public FirmwareUploadForm(ProgrammerMode mode, string filename) : base(CreateStepsManager(mode, filename))
        {
            Load += (s, e) =>
            {
                if (!Connections.Ports.Ftdi.Port.IsDriverInstalled())
                    MessageBox.Show(
                        @"To complete the USB driver installation, please plug in the device into your computer. It will take a couple of minutes until the link is ready.",
                        @"Driver installation not yet finished", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            Text = Properties.Resources.FlashProgrammerAppName + @" " + Application.ProductVersion;
        }

        /// <summary>
        /// Static because it runs as the argument to the base constructor, before the instance
        /// exists; the settings are loaded before the StepsManager is built.
        /// </summary>
        private static IStepsManager CreateStepsManager(ProgrammerMode mode, string filename)
        {
            Core.SettingsHelper<Settings>.Load(true);
            return new StepsManager(mode, filename);
        }
    }
}
