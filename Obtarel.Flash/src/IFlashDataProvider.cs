using System;

namespace Obtarel.Flash
{
    public interface IFlashDataProvider
    {
        /// <summary>
        /// This indicates that flash data has been fully loaded and parsed.
        /// When true, getting FlashData from the object is guaranteed to return full flash data file.
        /// </summary>
        bool IsFlashDataReady { get; }

        Version AvailableVersion { get; }

        IFlashData FlashData { get; }
    }
}
