/*
 * Supplies settings for a core-boot upload whose firmware is the embedded PmuBootloader image
 * rather than a file, so FwFileName is empty. It uses the same internal and external ranges as
 * PQLoaderSettings.
 */
using log4net;

using Obtarel.Collections;
using Obtarel.Flash;
using Obtarel.Flash.Parsers;
using Obtarel.FirmwareUpload.Loaders;

namespace Obtarel.FirmwareUpload
{
    internal class CorePmuSettings : ILoaderSettings
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CorePmuSettings));
        private IFlashData _fdata;
        private Range<uint> _int = new Range<uint>(12582912, 12713984);
        private Range<uint> _ext = new Range<uint>(3145728, 9437184);

        public bool LoadCoreBoot => true;

        public string FwFileName => "";

        public IFlashData GetFwFlashData()
        {
            // The image is parsed on the first call only and cached; later calls return the same
            // object.
            if (_fdata == null)
                using (var l = new EmbeddedLoaders())
                {
                    Log.Info("Loading and parsing PmuBootloader");
                    // It is merged before splitting, so the result is contiguous 256-byte regions.
                    _fdata = new IntelHexFileParser(l.PmuBootloader).Parse().MergeIntoSingleRegion().SplitIntoRegions(256);
                }
            return _fdata;
        }

        public Range<uint> InternalRange => _int;
        public Range<uint> ExternalRange => _ext;

    }
}
