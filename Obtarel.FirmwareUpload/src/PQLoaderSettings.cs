/*
 * Supplies settings for a core-boot upload of an Intel HEX file chosen by the user. It uses the
 * same internal and external ranges as CorePmuSettings.
 */
using System;
using System.IO;

using log4net;

using Obtarel.Collections;
using Obtarel.Flash;
using Obtarel.Flash.Parsers;

namespace Obtarel.FirmwareUpload
{
    internal class PQLoaderSettings : ILoaderSettings
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PQLoaderSettings));
        private readonly Func<string> _filenameProvider;
        private Range<uint> _int = new Range<uint>(12582912, 12713984);
        private Range<uint> _ext = new Range<uint>(3145728, 9437184);

        /// <summary>
        /// The provider is called every time FwFileName is read, so the file name is taken when
        /// loading starts, not at construction.
        /// </summary>
        public PQLoaderSettings(Func<string> filenameProvider)
        {
            _filenameProvider = filenameProvider;
        }

        public string FwFileName => _filenameProvider();

        public bool LoadCoreBoot => true;

        /// <summary>
        /// Opens and parses the file on every call without caching; the regions are split as
        /// parsed, without being merged first.
        /// </summary>
        public IFlashData GetFwFlashData()
        {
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
