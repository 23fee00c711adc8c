/*
 * Runs a record-block download procedure and packages its data as a zip file. GetResultAsync
 * awaits the wrapped procedure, then computes a CRC over all blocks and writes them as a .bin file
 * beside a .txt summary in a fresh temp folder. It then zips that folder to the output path and
 * deletes the folder. Progress goes to the caller's listener throughout, and Cancel and Dispose
 * forward to the procedure.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Obtarel;
using Obtarel.Async;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.PortProviders;
using Obtarel.Extensions;
using Obtarel.Weld;
using Obtarel.Weld.Communication.Procedures;
using Obtarel.Weld.Entities;
using ICSharpCode.SharpZipLib.Zip;

namespace Obtarel.Weld.Communication
{
	public class FlashDownloader : ICancellableFSM<string>
	{
		private readonly string _outputFile;
		private readonly RecordBlocksDownloadProcedure _procedure;
		
		public FlashDownloader(IPortProvider portProvider, string outputFile)
		{
			this._outputFile = outputFile;
			this._procedure = new RecordBlocksDownloadProcedure(portProvider, recordNumber: 65535, downloadInBlocks: false);
		}

		public async Task<ProcedureResult<string>> GetResultAsync(Action<IStateInfo> listener)
		{
			var result = await this._procedure.GetResultAsync(listener);

			// Any non-success result is passed through with its type, and no files are written.
			if (result.Type != PRType.Success)
				return new ProcedureResult<string>(result.Type, result.ToString());

			var tempPath = PathHelper.GetRandomTempPath();

			var data = result.Value;
			var dataItems = data.Items;
			var dataLen = 0;
			var versionString = data.DeviceInfo.GetFullVersionString();

			// Calculate CRC.
			var fileCrc = new CrcCCITT();
			// The CRC is computed in a separate pass before writing because it becomes part of the
			// file name.
			for (var i = 0; i < dataItems.Length; i++)
			{
				var block = dataItems[i].Data.ToArray();
				fileCrc.Update(block, 0, block.Length);
			}

			// Generate filename.
			var crcVal = fileCrc.Value;
			var tempName = "ObtarelWeld-SN{0}-FW{1}-CRC0x{2:X4}".FormatWith(data.DeviceInfo.SerialNumber, versionString, crcVal);
			// Both files share one base name, so the zip holds a matching .bin and .txt pair.
			using (var fs = new FileStream(Path.Combine(tempPath, tempName + ".bin"), FileMode.Create, FileAccess.Write, FileShare.Write, 65536))
			{
				for (int i = 0; i < dataItems.Length; i++)
				{
					listener(new StateInfo("Writing to disk", ((decimal)i / dataItems.Length) * 100));

					var block = dataItems[i].Data.ToArray();
					fs.Write(block, 0, block.Length);

					dataLen += block.Length;
				}
			}
			using (var sw = new StreamWriter(Path.Combine(tempPath, tempName + ".txt")))
			{
				sw.WriteLine("ObtarelWeld FLASH DUMP, Fw. version: " + versionString);
				sw.WriteLine("S/N: " + data.DeviceInfo.SerialNumber.Trim().Coalesce("N/A"));
				sw.WriteLine("CRC: " + crcVal.ToString("X4"));
				sw.WriteLine("Download port: " + data.PortName);
				sw.WriteLine("Download time: {0:yyyy-MM-dd HH:mm:ss} UTC".FormatWith(DateTime.UtcNow));
				sw.WriteLine("Application version: " + System.Reflection.Assembly.GetEntryAssembly().FullName + " v" + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());
				sw.WriteLine("User: {0}/{1} ", Environment.MachineName, Environment.UserName);
				sw.WriteLine("Length: {0:#,##0} B".FormatWith(dataLen));
			}

			listener(new StateInfo("Creating zip archive", 100));

			// Create zip archive.
			var zip = new FastZip();
			// Zips every file in the temp folder without recursing, since the pattern .+ matches
			// any name.
			zip.CreateZip(this._outputFile, tempPath, false, ".+");

			// Errors while deleting the temp folder are swallowed so a leftover folder does not
			// fail an already written zip.
			try
			{
				Directory.Delete(tempPath, true);
			}
			catch { }

			listener(new StateInfo("Finished", 100));

			return ProcedureResult.Success(this._outputFile);
		}
		
		public void Cancel()
		{
			this._procedure.Cancel();
		}

		public void Dispose()
		{
			this._procedure.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
