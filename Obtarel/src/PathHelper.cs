/*
 * Builds folder paths for the application, the roaming and shared data folders and temporary
 * folders, each ending in a backslash, and creates folders on demand. The random temp methods nest
 * a new GUID folder inside a folder named after the entry assembly. They then create it through
 * EnsureFolderExistsForFile. Because the path ends in a backslash, GetDirectoryName returns the
 * GUID folder itself.
 */
using System;
using System.IO;
using System.Reflection;
using Obtarel.Extensions;

namespace Obtarel
{
    public class PathHelper
    {
        /// <summary>
        /// Folder of the assembly that holds this code, which can differ from the entry
        /// executable's folder.
        /// </summary>
        public static string ApplicationPath
            => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).EnsureEnd(@"\");
        public static string AppDataRoamingPath
            => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).EnsureEnd(@"\");
        public static string SharedProgramDataPath
            => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).EnsureEnd(@"\");
        /// <summary>
        /// Creates the parent folder of a file path, with CreateDirectory building every missing
        /// level. For C:\a\b\ the directory part is C:\a\b, so a trailing backslash makes the path
        /// itself count as the folder.
        /// </summary>
        public static void EnsureFolderExistsForFile(string path)
        {
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        public static void EnsureFolderExistsForFolder(string folder)
        {
            folder = folder.TrimEnd('\\');
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
        public static string GetRandomTempPath()
        {
            var tempPath = Path.GetTempPath().EnsureEnd(@"\");
            var appPath = Assembly.GetEntryAssembly().GetName().Name.EnsureEnd(@"\");
            var guidPath = Guid.NewGuid().ToString().EnsureEnd(@"\");
            // Each part already ends in a backslash, so Combine adds no separators: C:\Temp\ +
            // App\ + guid\ gives C:\Temp\App\guid\.
            var path = Path.Combine(tempPath, appPath, guidPath);
            EnsureFolderExistsForFile(path);
            return path;
        }
        public static string GetRandomWindowsTempPath()
        {
            // Same layout as GetRandomTempPath, but rooted in the Windows Temp folder instead of
            // the user's.
            var tempPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Temp").EnsureEnd(@"\");
            var appPath = Assembly.GetEntryAssembly().GetName().Name.EnsureEnd(@"\");
            var guidPath = Guid.NewGuid().ToString().EnsureEnd(@"\");
            var path = Path.Combine(tempPath, appPath, guidPath);
            EnsureFolderExistsForFile(path);
            return path;
        }
        /// <summary>
        /// Unlike the random methods, this only returns the user's temp folder and creates nothing.
        /// </summary>
        public static string TempPath
            => Path.GetTempPath().EnsureEnd(@"\");
    }
}
