/*
 * Inputs a flash loader reads: the target unit, the firmware file and its flash data, the page
 * size, whether to load core boot, and the internal and external address ranges.
 */
using Obtarel.Collections;
using Obtarel.Flash;
using Obtarel.Weld.Entities;
using JetBrains.Annotations;


namespace Obtarel.Weld.PrintingUnit.FwUpload
{
	/// <summary>
	///		Data to be passed around over communication.
	/// </summary>
	public interface ILoaderSettings
	{
		bool LoadCoreBoot { get; }

		string FwFileName { get; }

        [NotNull]
        PrinterUnitInfo PrinterUnit { get; }

        int PageSize { get; }

        [NotNull]
		IFlashData GetFwFlashData();

		[NotNull]
		Range<uint> InternalRange {get; }

		[NotNull]
		Range<uint> ExternalRange { get; }
	}
}
