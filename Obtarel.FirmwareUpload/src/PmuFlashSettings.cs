/*
 * Supplies settings for uploading an Intel HEX file without sending the core boot loaders, so the
 * loader goes straight to 115200 and the page writes.
 */
using System;
using System.IO;

using log4net;

using Obtarel.Collections;
using Obtarel.Flash;
using Obtarel.Flash.Parsers;

namespace Obtarel.FirmwareUpload
{
    internal class PmuFlashSettings : ILoaderSettings
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PmuFlashSettings));
        private readonly Func<string> _filenameProvider;
        /// <summary>
        /// The internal range starts 16384 bytes later and the external range 327680 bytes later
        /// than in the core-boot settings, so firmware data below those starts is left out of both
        /// writes.
        /// </summary>
        private Range<uint> _int = new Range<uint>(12599296, 12713984);
        private Range<uint> _ext = new Range<uint>(3473408, 9437184);

        public PmuFlashSettings(Func<string> filenameProvider)
        {
            _filenameProvider = filenameProvider;
        }

        public string FwFileName => _filenameProvider();

        public bool LoadCoreBoot => false;

        public IFlashData GetFwFlashData()
        {
            // Opens and parses the file again on every call; nothing is cached.
            using (var reader = new StreamReader(FwFileName))
            {
                Log.Info("Loading and parsing ", FwFileName);
                return new IntelHexFileParser(reader).Parse().SplitIntoRegions(256);
            }
        }

        public Range<uint> InternalRange => _int;
        public Range<uint> ExternalRange => _ext;

    }
}
