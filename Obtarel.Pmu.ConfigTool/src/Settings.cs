using System.Collections.Generic;
using System.IO.Ports;
using Obtarel.Connections;
using Obtarel.Connections.Ports;
using Obtarel.Core;
using log4net;

namespace Obtarel.Pmu.ConfigTool
{
    /// <summary>
    /// App settings.
    /// </summary>
    public class Settings : SettingsHelper<Settings>
    {
        /// <summary>
        /// Gets or sets a value indicating whether to allow cmds marked as "Admin only".
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is admin mode]; otherwise, <c>false</c>.
        /// </value>
        public bool AdminMode { get; set; }
        

        /// <summary>
        /// Gets or sets the screen refresh interval.
        /// </summary>
        /// <value>
        /// The screen refresh interval.
        /// </value>
        public double ScreenRefreshIntervalInSec { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether draw text below screen capture.
        /// </summary>
        /// <value>
        /// <c>true</c> if [draw caption text below screen capture]; otherwise, <c>false</c>.
        /// </value>
        public bool DrawCaptionTextBelowScreenCapture { get; set; }

        /// <summary>
        /// Gets or sets the connection settings.
        /// </summary>
        /// <value>
        /// The connection settings.
        /// </value>
        public ConnectionSettings Connection { get; set; }
        
        /// <summary>
        /// Gets or sets the firmware file name.
        /// </summary>
        public string FirmwareFileName { get; set; }
        
        /// <summary>
        /// Gets or sets last command text
        /// </summary>
        public string LastCmdText { get; set; } 
        
        /// <summary>
        /// Gets history of command text
        /// </summary>
        public List<string> CmdTextHistory { get; } =  new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Settings"/> class.
        /// </summary>
        public Settings()
        {
            // These values are the defaults until the stored settings are loaded over them.
            AdminMode = false;
            // With a fresh install the screen refreshes every 2 seconds.
            ScreenRefreshIntervalInSec = 2;
            DrawCaptionTextBelowScreenCapture = false;
            // A new install starts on serial port COM1 at 230400 baud; the baud rate is kept as a
            // string, as ConnectionSettings takes it.
            Connection = new ConnectionSettings
            {
                PortType = PortType.Serial,
                PortName = "COM1",
                BaudRate = "230400"
            };
        }
    }
}
