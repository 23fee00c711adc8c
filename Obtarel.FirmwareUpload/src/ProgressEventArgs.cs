/*
 * Passes one progress value to event handlers, fixed at construction.
 */
using System;

namespace Obtarel.FirmwareUpload
{
    public class ProgressEventArgs : EventArgs
    {
        public double Progress { get; }

        public ProgressEventArgs(double progress)
        {
            Progress = progress;
        }
    }
}
