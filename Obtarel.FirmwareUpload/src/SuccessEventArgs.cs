/*
 * Event arguments that carry no data beyond what EventArgs itself has.
 */
using System;

namespace Obtarel.FirmwareUpload
{
    public class SuccessEventArgs : EventArgs
    {
    }
}
