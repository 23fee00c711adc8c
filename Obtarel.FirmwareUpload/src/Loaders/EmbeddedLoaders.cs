/*
 * Hands out readers over hex images embedded in the assembly, and keeps every stream and reader it
 * opens so that one Dispose closes them all. Each property read opens a fresh stream, so the
 * caller does not own what it gets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Obtarel.FirmwareUpload.Loaders
{
    internal class EmbeddedLoaders : IDisposable
    {
        readonly Stack<IDisposable> _disposable = new Stack<IDisposable>();
        public StreamReader Boot32 { get { return GetEmbedded("boot32c.hex"); } }
        public StreamReader Loader1 { get { return GetEmbedded("loader1.hex"); } }
        public StreamReader Loader2 { get { return GetEmbedded("loader2.hex"); } }
        public StreamReader PmuBootloader { get { return GetEmbedded("pmu_bootloader.hex"); } }

        private StreamReader GetEmbedded(string resName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            assembly.GetManifestResourceNames();
            // The resource name is looked up in the namespace of EmbeddedLoaders; a missing
            // resource gives a null stream, which is still pushed.
            Stream stream = assembly.GetManifestResourceStream(typeof(EmbeddedLoaders), resName);

            _disposable.Push(stream);
            StreamReader streamReader = new StreamReader(stream);

            _disposable.Push(streamReader);
            return streamReader;

        }

        #region IDisposable Support


        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stack enumeration runs newest first, so each reader is disposed before its
                // stream, and failures are ignored so the rest still close.
                foreach (var disposable in _disposable)
                {
                    if (disposable != null)
                    {
                        try
                        {
                            disposable.Dispose();
                        }
                        catch { }
                    }
                }
            }
        }
        #endregion
    }
}
