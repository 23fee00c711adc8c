namespace Obtarel.Weld.Communication
{
	/// <summary>
	/// COMMUNICATION - Basic WELD protocol configuration and constants.
	/// </summary>
	public class Config
	{
		/// <summary>
		/// Gets the message cookie.
		/// </summary>
		/// <value>The message cookie.</value>
		public static string MessageCookie => "WMSG";

		/// <summary>
		/// Gets the write table cookie.
		/// </summary>
		/// <value>The write table cookie.</value>
		public static string WriteTableCookie => "WRTB";

		/// <summary>
		/// Gets the clear table cookie.
		/// </summary>
		/// <value>The clear table cookie.</value>
		public static string ClearTableCookie => "CLTB";

		/// <summary>
		/// Gets the device info cookie.
		/// </summary>
		/// <value>The device info cookie.</value>
		public static string DeviceInfoCookie => "INFO";

		/// <summary>
		/// Gets the write table column separator.
		/// </summary>
		/// <value>The write table column separator.</value>
		public static char WriteTableColSeparator => '\u0007';

		/// <summary>
		/// Maximum number of characters in column, which contains strings and is usually containing identification numbers.
		/// </summary>
		public static int CodeColumnMaxLength => 15;

		/// <summary>
		/// Maximum number of characters in column, which contains strings and is usually containing labels.
		/// </summary>
		public static int NameColumnMaxLength => 29;
	}
}
