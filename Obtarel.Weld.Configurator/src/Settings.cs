/*
 * Holds the configurator's user settings with their default values: autodetected port type, empty
 * port name, 921600 baud, troubleshooting off and no recorded cleanup run.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Obtarel.Connections.Ports;
using Obtarel.Core;

namespace Obtarel.Weld.Configurator
{
    public class Settings : SettingsHelper<Settings>
    {
        public PortType PortType { get; set; }
        public string PortName { get; set; }    // can be "(auto)"
        public string BaudRate { get; set; }    // can be "921600", "auto, "5.25 mbps", ...
        public bool TroubleshootingMode { get; set; }
        public DateTime? PeriodicCleanupLastRun { get; set; }

        /// <summary>
        /// Getter only: callers add and remove entries on the list created in the constructor,
        /// which is never replaced.
        /// </summary>
        public List<string> RecentFiles { get { return _recentFiles; } }

        private readonly List<string> _recentFiles;

        public Settings()
        {
            PortType = PortType.Autodetect;
            PortName = "";
            BaudRate = "921600";
            TroubleshootingMode = false;
            PeriodicCleanupLastRun = null;

            _recentFiles = new List<string>();
        }

    }
}
