namespace Obtarel.Weld.Configurator.Properties
{
	/// <summary>
	/// A strongly-typed resource class, for looking up localized strings, etc.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[System.Diagnostics.DebuggerNonUserCodeAttribute()]
	internal class Resources
	{
		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		internal Resources()
		{
		}

		/// <summary>
		/// Returns the cached ResourceManager instance used by this class.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					resourceMan = new global::System.Resources.ResourceManager("Obtarel.Weld.Configurator.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		/// <summary>
		/// Overrides the current thread's CurrentUICulture property for all
		/// resource lookups using this strongly typed resource class.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static System.Drawing.Icon ApplicationIcon
		{
			get { return (System.Drawing.Icon)ResourceManager.GetObject("ApplicationIcon", resourceCulture); }
		}

		internal static System.Drawing.Bitmap Cancel_64
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Cancel_64", resourceCulture); }
		}

		internal static System.Drawing.Bitmap Menu_deleteHS
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Menu_deleteHS", resourceCulture); }
		}

		internal static System.Drawing.Bitmap Menu_newHS
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Menu_newHS", resourceCulture); }
		}

		internal static System.Drawing.Bitmap Menu_openHS
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Menu_openHS", resourceCulture); }
		}

		internal static System.Drawing.Bitmap Menu_saveHS
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Menu_saveHS", resourceCulture); }
		}

		internal static System.Drawing.Bitmap ObtarelWeldDevice
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("ObtarelWeldDevice", resourceCulture); }
		}

		internal static System.Drawing.Bitmap ObtarelWeldDeviceDisconnected
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("ObtarelWeldDeviceDisconnected", resourceCulture); }
		}

		internal static System.Drawing.Bitmap Printer
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Printer", resourceCulture); }
		}

		internal static System.Drawing.Bitmap Start_64
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Start_64", resourceCulture); }
		}

		internal static System.Drawing.Bitmap Start_Right_64
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Start_Right_64", resourceCulture); }
		}

		internal static System.Drawing.Bitmap Waveform
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("Waveform", resourceCulture); }
		}

		internal static System.Drawing.Bitmap WelcomeDownload
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("WelcomeDownload", resourceCulture); }
		}

		internal static System.Drawing.Bitmap WeldReport
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("WeldReport", resourceCulture); }
		}

		internal static System.Drawing.Bitmap WeldingMonitorLogo
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("WeldingMonitorLogo", resourceCulture); }
		}

		internal static string AllTableTransfered
		{
			get { return ResourceManager.GetString("AllTableTransfered", resourceCulture); }
		}

		internal static string AllTableTransferedTitle
		{
			get { return ResourceManager.GetString("AllTableTransferedTitle", resourceCulture); }
		}

		internal static string ConsiderSendingUsTheFlashDumpNote
		{
			get { return ResourceManager.GetString("ConsiderSendingUsTheFlashDumpNote", resourceCulture); }
		}

		internal static string ErrorDriverNotInstalledProperly
		{
			get { return ResourceManager.GetString("ErrorDriverNotInstalledProperly", resourceCulture); }
		}

		internal static string ItemsSelectedForTransfer
		{
			get { return ResourceManager.GetString("ItemsSelectedForTransfer", resourceCulture); }
		}

		internal static string MessageDriverNotInstalledProperly
		{
			get { return ResourceManager.GetString("MessageDriverNotInstalledProperly", resourceCulture); }
		}

		internal static string NewDocumentName
		{
			get { return ResourceManager.GetString("NewDocumentName", resourceCulture); }
		}

		internal static string NotAvailable
		{
			get { return ResourceManager.GetString("NotAvailable", resourceCulture); }
		}

		internal static string NotReadyToStartTransfer
		{
			get { return ResourceManager.GetString("NotReadyToStartTransfer", resourceCulture); }
		}

		internal static string Printout
		{
			get { return ResourceManager.GetString("Printout", resourceCulture); }
		}

		internal static string PrintoutEditor
		{
			get { return ResourceManager.GetString("PrintoutEditor", resourceCulture); }
		}

		internal static string ReadyToStartTransfer
		{
			get { return ResourceManager.GetString("ReadyToStartTransfer", resourceCulture); }
		}

		internal static string RecEntryChannelName
		{
			get { return ResourceManager.GetString("RecEntryChannelName", resourceCulture); }
		}

		internal static string RecEntryChannelType
		{
			get { return ResourceManager.GetString("RecEntryChannelType", resourceCulture); }
		}

		internal static string RecEntryConsumables
		{
			get { return ResourceManager.GetString("RecEntryConsumables", resourceCulture); }
		}

		internal static string RecEntryDirection
		{
			get { return ResourceManager.GetString("RecEntryDirection", resourceCulture); }
		}

		internal static string RecEntryDuration
		{
			get { return ResourceManager.GetString("RecEntryDuration", resourceCulture); }
		}

		internal static string RecEntryFwBuild
		{
			get { return ResourceManager.GetString("RecEntryFwBuild", resourceCulture); }
		}

		internal static string RecEntryGas
		{
			get { return ResourceManager.GetString("RecEntryGas", resourceCulture); }
		}

		internal static string RecEntryID
		{
			get { return ResourceManager.GetString("RecEntryID", resourceCulture); }
		}

		internal static string RecEntryJobCode
		{
			get { return ResourceManager.GetString("RecEntryJobCode", resourceCulture); }
		}

		internal static string RecEntryMethod
		{
			get { return ResourceManager.GetString("RecEntryMethod", resourceCulture); }
		}

		internal static string RecEntryNativeFlags
		{
			get { return ResourceManager.GetString("RecEntryNativeFlags", resourceCulture); }
		}

		internal static string RecEntryPass
		{
			get { return ResourceManager.GetString("RecEntryPass", resourceCulture); }
		}

		internal static string RecEntryPosition
		{
			get { return ResourceManager.GetString("RecEntryPosition", resourceCulture); }
		}

		internal static string RecEntryProcedureCode
		{
			get { return ResourceManager.GetString("RecEntryProcedureCode", resourceCulture); }
		}

		internal static string RecEntryProcedureName
		{
			get { return ResourceManager.GetString("RecEntryProcedureName", resourceCulture); }
		}

		internal static string RecEntryProjectCode
		{
			get { return ResourceManager.GetString("RecEntryProjectCode", resourceCulture); }
		}

		internal static string RecEntryProjectName
		{
			get { return ResourceManager.GetString("RecEntryProjectName", resourceCulture); }
		}

		internal static string RecEntryRecType
		{
			get { return ResourceManager.GetString("RecEntryRecType", resourceCulture); }
		}

		internal static string RecEntryStartTime
		{
			get { return ResourceManager.GetString("RecEntryStartTime", resourceCulture); }
		}

		internal static string RecEntryStopTime
		{
			get { return ResourceManager.GetString("RecEntryStopTime", resourceCulture); }
		}

		internal static string RecEntryTorchNumber
		{
			get { return ResourceManager.GetString("RecEntryTorchNumber", resourceCulture); }
		}

		internal static string RecEntryWeldCode
		{
			get { return ResourceManager.GetString("RecEntryWeldCode", resourceCulture); }
		}

		internal static string RecEntryWelderCode
		{
			get { return ResourceManager.GetString("RecEntryWelderCode", resourceCulture); }
		}

		internal static string RecEntryWelderName
		{
			get { return ResourceManager.GetString("RecEntryWelderName", resourceCulture); }
		}

		internal static string RecordFlashDumpFilters
		{
			get { return ResourceManager.GetString("RecordFlashDumpFilters", resourceCulture); }
		}

		internal static string RecordNumber
		{
			get { return ResourceManager.GetString("RecordNumber", resourceCulture); }
		}

		internal static string SomeRecordsUnfinishedMessage
		{
			get { return ResourceManager.GetString("SomeRecordsUnfinishedMessage", resourceCulture); }
		}

		internal static string SomeRecordsUnfinishedTitle
		{
			get { return ResourceManager.GetString("SomeRecordsUnfinishedTitle", resourceCulture); }
		}

		internal static string StartDownload
		{
			get { return ResourceManager.GetString("StartDownload", resourceCulture); }
		}

		internal static string StartTransfer
		{
			get { return ResourceManager.GetString("StartTransfer", resourceCulture); }
		}

		internal static string StopTransfer
		{
			get { return ResourceManager.GetString("StopTransfer", resourceCulture); }
		}

		internal static string TableConfigFileDialogFilters
		{
			get { return ResourceManager.GetString("TableConfigFileDialogFilters", resourceCulture); }
		}

		internal static string Time
		{
			get { return ResourceManager.GetString("Time", resourceCulture); }
		}

		internal static string TransferFromDeviceInProgress
		{
			get { return ResourceManager.GetString("TransferFromDeviceInProgress", resourceCulture); }
		}

		internal static string TransferToDeviceInProgress
		{
			get { return ResourceManager.GetString("TransferToDeviceInProgress", resourceCulture); }
		}

		internal static string UnableToLoadFileMessage
		{
			get { return ResourceManager.GetString("UnableToLoadFileMessage", resourceCulture); }
		}

		internal static string UnableToLoadFileTitle
		{
			get { return ResourceManager.GetString("UnableToLoadFileTitle", resourceCulture); }
		}

		internal static string UnableToOpenMessage
		{
			get { return ResourceManager.GetString("UnableToOpenMessage", resourceCulture); }
		}

		internal static string UnableToOpenTitle
		{
			get { return ResourceManager.GetString("UnableToOpenTitle", resourceCulture); }
		}

		internal static string UnableToSaveFileMessage
		{
			get { return ResourceManager.GetString("UnableToSaveFileMessage", resourceCulture); }
		}

		internal static string UnableToSaveFileTitle
		{
			get { return ResourceManager.GetString("UnableToSaveFileTitle", resourceCulture); }
		}

		internal static string UnknownError
		{
			get { return ResourceManager.GetString("UnknownError", resourceCulture); }
		}

		internal static string UnknownErrorTitle
		{
			get { return ResourceManager.GetString("UnknownErrorTitle", resourceCulture); }
		}

		internal static string UserWantsToDumpFlashMessage
		{
			get { return ResourceManager.GetString("UserWantsToDumpFlashMessage", resourceCulture); }
		}

		internal static string UserWantsToDumpFlashTitle
		{
			get { return ResourceManager.GetString("UserWantsToDumpFlashTitle", resourceCulture); }
		}

		internal static string WarningTablesModifiedMessage
		{
			get { return ResourceManager.GetString("WarningTablesModifiedMessage", resourceCulture); }
		}

		internal static string WarningTablesModifiedTitle
		{
			get { return ResourceManager.GetString("WarningTablesModifiedTitle", resourceCulture); }
		}
	}
}
