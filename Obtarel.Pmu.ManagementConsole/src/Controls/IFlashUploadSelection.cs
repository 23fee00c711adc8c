/*
 * Raises FlashFileSelected with version info and accepts a flash file path.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    public interface IFlashUploadSelection
    {
        event EventHandler<EventArgs<ExtendedVersionInfo>> FlashFileSelected;
        void SetFlashFile(string file);
    }
}
