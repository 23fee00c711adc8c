/*
 * Supplies loader settings. The file name and printer unit are fetched from the injected delegates
 * on every read rather than cached. The firmware Intel HEX file is parsed into flash data split by
 * PageSize, and the class exposes fixed internal and external address ranges.
 */
using System;
using System.IO;
using Obtarel.Flash;
using Obtarel.Flash.Parsers;
using Obtarel.Collections;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    class BasicFlashSettings : ILoaderSettings
    {
		static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(BasicFlashSettings));

		/// <summary>
		/// Spans 0xC40000 to 0xC40000 + 0x40000 = 0xC80000.
		/// </summary>
		Range<UInt32> _int = new Range<UInt32>(0xc40000, 0xc40000 + 0x40000);
        Range<UInt32> _ext = new Range<UInt32>(0x350000, 0x900000);

        readonly Func<string> _filenameProvider;

        public BasicFlashSettings(Func<string> filenameProvider, Func<Entities.PrinterUnitInfo> printerUnitProvider)
        {
            _filenameProvider = filenameProvider;
			_printerUnitProvider = printerUnitProvider;
        }
		
		public string FwFileName
		{
			get { return _filenameProvider(); }
		}

		readonly Func<Entities.PrinterUnitInfo> _printerUnitProvider;

		public Entities.PrinterUnitInfo PrinterUnit
		{
			get { return _printerUnitProvider(); }
		}

		public bool LoadCoreBoot => false;
		
		public int PageSize => 128;
		
		public Flash.IFlashData GetFwFlashData()
        {
			using (var fs = new StreamReader(FwFileName))
			{
				Log.Info("Loading and parsing ", FwFileName);
                // The parsed regions are merged into one region and then split into PageSize (128)
                // sized regions. Parsing runs inside the using block so the reader is still open.
                return new IntelHexFileParser(fs).Parse().MergeIntoSingleRegion().SplitIntoRegions(PageSize);
			}
        }

        public Range<UInt32> InternalRange
        {
            get { return _int; }
        }

        public Range<UInt32> ExternalRange
        {
            get { return _ext; }
        }
    }
}
