/*
 * Finds a device's firmware hex file and reads its version. A plain path is the hex file itself,
 * and its version comes from the _v part of the file name. A path ending in .zip is extracted into
 * a fresh timestamped folder, and the version is read from a .build.info file next to the
 * extracted hex. GetVersion reads HexFilename first, so extraction happens on first use. Both
 * cache lazily, and parse failures fall back to a 0.0.0 unofficial version instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities
{
	public class ExtendedVersionInfo
	{
		private readonly FlashUploadDeviceType _device;

		private readonly FwVersion _version;

		private readonly string _hexFilename;

		private readonly string _selectedFilename;

		public FlashUploadDeviceType Device => _device;

		public FwVersion Version => _version;

		public string HexFilename => _hexFilename;

		public string SelectedFilename => _selectedFilename;

		/// <summary>
		/// Fallback used when no version can be parsed; the selected file doubles as the hex file
		/// name.
		/// </summary>
		public ExtendedVersionInfo(FlashUploadDeviceType device, string selectedFile)
			: this(device, selectedFile, selectedFile, new FwVersion(0, 0, 0, isUnofficial: true))
		{
		}

		public ExtendedVersionInfo(FlashUploadDeviceType device, string selectedFile, string filename, FwVersion ver)
		{
			_device = device;
			_selectedFilename = selectedFile;
			_hexFilename = filename;
			_version = ver;
		}

		public override string ToString()
		{
			return "v{0}, file:{1}".FormatWith(Version, HexFilename.Coalesce());
		}
	}

	public class FwVersionParser
	{
		private readonly FlashUploadDeviceType _device;

		private readonly string _filename;

		private string _hexFilename;

		private ExtendedVersionInfo _versionInfo;

		public FlashUploadDeviceType Device => _device;

		public string Filename => _filename;

		public string HexFilename
		{
			get
			{
				// A failed extraction returns null, which is not cached, so each later read
				// retries into a new timestamped folder.
				if (_hexFilename == null)
				{
					if (HexIsCompressed)
					{
						_hexFilename = ExtractZip(_filename);
					}
					else
					{
						_hexFilename = _filename;
					}
				}
				return _hexFilename;
			}
		}

		/// <summary>
		/// The check is ordinal and case-sensitive, so a name ending in .ZIP is treated as a plain
		/// hex file.
		/// </summary>
		private bool HexIsCompressed => _filename.EndsWith(".zip", StringComparison.Ordinal);

		public FwVersionParser(FlashUploadDeviceType device, string filename)
		{
			_device = device;
			_filename = filename;
		}

		private string ExtractZip(string zipFile)
		{
			if (!FileExists(zipFile))
			{
				return null;
			}
			try
			{
				string extractedFilesPath = GetExtractedFilesPath(zipFile);
				// Each extraction gets its own subfolder, named from the UTC time to the
				// millisecond plus the device, under the shared _extracted-hex folder beside the
				// zip.
				extractedFilesPath = extractedFilesPath + "{0:yyyy-MM-dd.HH.mm.ss.fff}.{1}".FormatInvariant(TimeProvider.UtcNow, Device).EnsureEnd("\\");
				PathHelper.EnsureFolderExistsForFolder(extractedFilesPath);
				new FastZip().ExtractZip(zipFile, extractedFilesPath, ".*");
				// Only the first *.hex file found is used; any exception along the way yields
				// null.
				return Directory.EnumerateFiles(extractedFilesPath, "*.hex").FirstOrDefault();
			}
			catch
			{
			}
			return null;
		}

		public static string GetExtractedFilesPath(string zipFile)
		{
			string path = Path.GetDirectoryName(zipFile).EnsureEnd("\\") + "_extracted-hex\\";
			PathHelper.EnsureFolderExistsForFolder(path);
			return path;
		}

		public ExtendedVersionInfo GetVersion()
		{
			// A missing hex file returns null without caching anything, so the check runs again on
			// the next call.
			if (!FileExists(HexFilename))
			{
				return null;
			}
			if (_versionInfo == null)
			{
				if (HexIsCompressed)
				{
					_versionInfo = ParseVersionFromBuildInfo(HexFilename);
				}
				else
				{
					_versionInfo = ParseHexVersion(Device, HexFilename);
				}
			}
			return _versionInfo;
		}

		private ExtendedVersionInfo ParseVersionFromBuildInfo(string hexFilename)
		{
			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(hexFilename);
			string buildInfoFile = Path.GetDirectoryName(hexFilename).EnsureEnd('\\') + fileNameWithoutExtension + ".build.info";
			if (!FileExists(buildInfoFile))
			{
				return new ExtendedVersionInfo(Device, Filename);
			}
			try
			{
				using (StreamReader streamReader = new StreamReader(buildInfoFile))
				{
					string line = null;
					FwVersion ver = null;
					string branch = "trunk";
					// Later Version or Branch lines overwrite earlier ones; without a Version
					// line, ver stays null and the result carries a null version.
					while ((line = streamReader.ReadLine()) != null)
					{
						if (line.StartsWith("Version: v", StringComparison.Ordinal))
						{
							bool isUnofficial = line.Contains(".UNOFFICIAL");
							if (isUnofficial)
							{
								line = line.Replace(".UNOFFICIAL", "");
							}
							// Example: "Version: v2.5.UNOFFICIAL" drops the marker, parses 2.5
							// with Build -1, and yields FwVersion(2, 5, 0) marked unofficial.
							Version version = System.Version.Parse(line.Substring("Version: v".Length).Trim());
							ver = new FwVersion((ushort)version.Major, (ushort)version.Minor, (ushort)Math.Max(version.Build, 0), isUnofficial);
						}
						else if (line.StartsWith("Branch: ", StringComparison.Ordinal))
						{
							branch = line.Substring("Branch: ".Length).Trim();
						}
					}
					// Branch defaults to trunk when no Branch line is present; the version is
					// rebuilt only if its Branch differs.
					if (ver != null && branch != null && ver.Branch != branch)
					{
						ver = new FwVersion(ver.Major, ver.BootloaderFw, ver.ProgramFw, ver.IsUnofficial, branch);
					}
					return new ExtendedVersionInfo(Device, Filename, hexFilename, ver);
				}
			}
			catch
			{
			}
			return new ExtendedVersionInfo(Device, Filename);
		}

		public bool FileExists()
		{
			return FileExists(HexFilename);
		}

		private static ExtendedVersionInfo ParseHexVersion(FlashUploadDeviceType device, string file)
		{
			string fileName = Path.GetFileNameWithoutExtension(file);
			int versionStart = fileName.IndexOf("_v", StringComparison.Ordinal);
			if (versionStart == -1)
			{
				return new ExtendedVersionInfo(device, file);
			}
			versionStart += 2;
			if (versionStart >= fileName.Length)
			{
				return new ExtendedVersionInfo(device, file);
			}
			fileName = fileName.Substring(versionStart);
			// Tokens that are not all digits are dropped before the first three are taken.
			// Example: app_v1.2.3.hex gives an unofficial FwVersion(1, 2, 3); a single numeric
			// token such as 1 makes the Version constructor throw, which falls back to 0.0.0.
			IEnumerable<string> source = from token in fileName.Split(new char[1] { '.' })
				where token.IsAllNumbers()
				select token;
			fileName = string.Join(".", source.Take(3).ToArray());
			try
			{
				Version version = new Version(fileName);
				FwVersion ver = new FwVersion((ushort)version.Major, (ushort)version.Minor, (ushort)Math.Max(version.Build, 0), isUnofficial: true);
				return new ExtendedVersionInfo(device, file, file, ver);
			}
			catch
			{
			}
			return new ExtendedVersionInfo(device, file);
		}

		private static bool FileExists(string file)
		{
			try
			{
				if (File.Exists(file))
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}
	}
}
