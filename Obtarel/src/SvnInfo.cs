/*
 * Version information of the running program, read from its assembly version; the revision is
 * the version's last number.
 */
using System;
using System.Reflection;

namespace Obtarel
{
  public static class SvnInfo
  {
    private static readonly Version _version = (Assembly.GetEntryAssembly() ?? typeof(SvnInfo).Assembly).GetName().Version;

    public static int SvnRevision => _version.Revision;

    /// <summary>
    /// True when the build held changes beyond the revision; nothing here records them.
    /// </summary>
    public static bool NotFullyCommitted => false;

    public static string FullVersion => _version.ToString();

    public static string FullVersionPlatform => FullVersion + (IntPtr.Size == 8 ? " (64-bit)" : " (32-bit)");
  }
}
