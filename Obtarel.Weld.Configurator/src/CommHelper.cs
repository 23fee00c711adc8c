/*
 * Repeatedly probes the port layer for device names, asking the user to retry whenever the probe
 * throws.
 */
using System.Windows.Forms;
using Obtarel.Connections.Ports.Ftdi;
using Obtarel.Weld.Configurator.Properties;


namespace Obtarel.Weld.Configurator
{
    class CommHelper
    {
        public static void CheckIfUsbDriverInstalled()
        {
            bool tryAgain = true;
            while (tryAgain)
            {
                try
                {
                    Port.GetDeviceNames();
                    tryAgain = false;
                }
                catch
                {
                    // Any exception counts as a driver problem; Cancel, the default button, ends
                    // the loop with no result reported to the caller.
                    tryAgain = MessageBox.Show(Resources.MessageDriverNotInstalledProperly,
                        Resources.ErrorDriverNotInstalledProperly, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) == DialogResult.Retry;
                }
            }
        }
    }
}
