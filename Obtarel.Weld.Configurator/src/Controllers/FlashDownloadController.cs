/*
 * Dumps the whole flash of the device for an IFlashDumpForm, as TransferController runs a
 * transfer: FlashDownloader writes the dump with its description and zips both into the file the
 * view names.
 */
using Obtarel.Async;
using Obtarel.Weld.Communication;
using Obtarel.Weld.Configurator.Forms;

namespace Obtarel.Weld.Configurator.Controllers
{
    internal class FlashDownloadController : TransferController
    {
        public FlashDownloadController(IFlashDumpForm view)
            : base(view.StartDownload, view.SetProgress, view.ShowErrorMessage, output => view.Success((string)output), view.FinishDownload)
        {
            view.UserFlashDownloadRequest += () => Start(view.GetPortProvider(),
                p => new FlashDownloader(p, view.DiskFlashFileName).CastFSMResult<string, object>());
            view.UserCancelRequest += Cancel;
        }
    }
}
