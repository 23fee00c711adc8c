/*
 * Carries an error's message and details to event handlers; both are fixed at construction and
 * read-only.
 */
using System;

namespace Obtarel.FirmwareUpload
{
    public class ErrorEventArgs : EventArgs
    {
        public string Message { get; }

        public string Details { get; }

        public ErrorEventArgs(string message, string details)
        {
            Message = message;
            Details = details;
        }
    }
}
