/*
 * A shared placeholder provider that never reports data as ready and advertises version 2.0.0. It
 * hands out one empty FlashData whose Version is null, because the parameterless constructor
 * leaves it unset.
 */
using System;

namespace Obtarel.Flash
{
    public class DummyFlashProvider : IFlashDataProvider
    {
        private static readonly DummyFlashProvider _instance = new DummyFlashProvider();

        public static DummyFlashProvider Instance
        {
            get { return _instance; }
        }

        public bool IsFlashDataReady
        {
            get { return false; }
        }

        private readonly Version _version = new Version(2, 0, 0);
        public Version AvailableVersion { get { return _version; } }

        private IFlashData _fData = new FlashData();
        public IFlashData FlashData { get { return _fData; } }
    }
}
