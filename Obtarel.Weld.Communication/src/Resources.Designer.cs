namespace Obtarel.Weld.Communication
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
					resourceMan = new global::System.Resources.ResourceManager("Obtarel.Weld.Communication.Resources", typeof(Resources).Assembly);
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

		internal static string CouldNotOpenPort
		{
			get { return ResourceManager.GetString("CouldNotOpenPort", resourceCulture); }
		}

		internal static string CouldNotOpenPortTitle
		{
			get { return ResourceManager.GetString("CouldNotOpenPortTitle", resourceCulture); }
		}

		internal static string ErrorWhileParsing
		{
			get { return ResourceManager.GetString("ErrorWhileParsing", resourceCulture); }
		}

		internal static string ErrorWhileParsingTitle
		{
			get { return ResourceManager.GetString("ErrorWhileParsingTitle", resourceCulture); }
		}

		internal static string NotEnoughData
		{
			get { return ResourceManager.GetString("NotEnoughData", resourceCulture); }
		}

		internal static string NotEnoughDataTitle
		{
			get { return ResourceManager.GetString("NotEnoughDataTitle", resourceCulture); }
		}

		internal static string OperationCanceled
		{
			get { return ResourceManager.GetString("OperationCanceled", resourceCulture); }
		}

		internal static string OperationCanceledTitle
		{
			get { return ResourceManager.GetString("OperationCanceledTitle", resourceCulture); }
		}

		internal static string OperationDisposed
		{
			get { return ResourceManager.GetString("OperationDisposed", resourceCulture); }
		}

		internal static string OperationDisposedTitle
		{
			get { return ResourceManager.GetString("OperationDisposedTitle", resourceCulture); }
		}

		internal static string OperationSuccess
		{
			get { return ResourceManager.GetString("OperationSuccess", resourceCulture); }
		}

		internal static string OperationSuccessTitle
		{
			get { return ResourceManager.GetString("OperationSuccessTitle", resourceCulture); }
		}

		internal static string OperationTimeout
		{
			get { return ResourceManager.GetString("OperationTimeout", resourceCulture); }
		}

		internal static string OperationTimeoutTitle
		{
			get { return ResourceManager.GetString("OperationTimeoutTitle", resourceCulture); }
		}

		internal static string ParsedSuccessfully
		{
			get { return ResourceManager.GetString("ParsedSuccessfully", resourceCulture); }
		}

		internal static string ParsedSuccessfullyTitle
		{
			get { return ResourceManager.GetString("ParsedSuccessfullyTitle", resourceCulture); }
		}

		internal static string ParsingCrcError
		{
			get { return ResourceManager.GetString("ParsingCrcError", resourceCulture); }
		}

		internal static string ParsingCrcErrorTitle
		{
			get { return ResourceManager.GetString("ParsingCrcErrorTitle", resourceCulture); }
		}

		internal static string UnknownError
		{
			get { return ResourceManager.GetString("UnknownError", resourceCulture); }
		}

		internal static string UnknownErrorTitle
		{
			get { return ResourceManager.GetString("UnknownErrorTitle", resourceCulture); }
		}

		internal static string UnsupportedData
		{
			get { return ResourceManager.GetString("UnsupportedData", resourceCulture); }
		}

		internal static string UnsupportedDataTitle
		{
			get { return ResourceManager.GetString("UnsupportedDataTitle", resourceCulture); }
		}
	}
}
