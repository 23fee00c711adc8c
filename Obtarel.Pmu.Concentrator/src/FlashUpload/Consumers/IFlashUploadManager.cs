/*
 * Controls a flash upload: it can start it, cancel it, stop the worker and report its current
 * mode.
 */
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Consumers
{
    public interface IFlashUploadManager : IStoppable
    {
        FlashUploadMode Mode { get; }

        void Start();
        void Cancel();
    }
}
