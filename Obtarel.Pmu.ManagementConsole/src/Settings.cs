/*
 * Holds the console's settings as typed properties and sets their defaults in the constructor; the
 * firmware hex-file paths are left null until assigned.
 */
using System.Windows.Forms;
using Obtarel.Core;


namespace Obtarel.Pmu.ManagementConsole {

	public class Settings : Obtarel.Core.SettingsHelper<Settings> {

		/// <summary>
		/// Returns a fixed "1.0" to the base helper, separate from AppVersion, which follows the
		/// running program.
		/// </summary>
		protected override string GetVersion() {
			return "1.0";
		}

		public string FirmwareHexFile { get; set; }
		public string XmcFirmwareHexFile { get; set; }
		public string R2FirmwareHexFile { get; set; }
		public string RXFirmwareHexFile { get; set; }
		public string RPFirmwareHexFile { get; set; }
		public string OBTARELLinkFirmwareHexFile { get; set; }
		public string AppVersion { get; set; }
		public bool DrawCaptionTextBelowScreenCapture { get; set; }
		public int NumberOfPmusToPreloadOnStartup { get; set; }
		public int DontPreloadDevicesWithLastTimeOlderThanDays { get; set; }
		public string PdcMessagingIp { get; set; }
		public int PdcMessagingPort { get; set; }

		public Settings() {
			// Takes the running executable's product version from Windows Forms as the starting
			// value.
			AppVersion = Application.ProductVersion;
			DrawCaptionTextBelowScreenCapture = true;
			NumberOfPmusToPreloadOnStartup = 100;
			DontPreloadDevicesWithLastTimeOlderThanDays = 7;
			// The loopback default keeps PDC messaging on the local machine until another address
			// is set.
			PdcMessagingIp = "127.0.0.1";
			PdcMessagingPort = 49032;
		}

	}

}
