/*
 * Holds one log entry received from a device and formats it for the concentrator log.
 */
using System;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Concentrator.Logs.Messages
{
    internal class DeviceLogEntry : IDeviceLogEntry
    {
        // ObtarelLink sends error numbers with first bit set.
        public const int ObtarelLinkMsgId = 0x10000;

        public Int32 LoggerId { get; set; }
        public Int32 Flags { get; set; }

        public string Message { get; set; }

        public Int32? MessageNumber { get; set; }
        public bool ReceivedMoreThanOnce { get; set; }

        public override string ToString()
        {
            // For example, LoggerId 3, MessageNumber 0x10005 and message "abc" give "SLOG
            // (3-00005) [abc]". The flag bit is masked out of the printed number and instead
            // selects the prefix.
            var sMsgNum = MessageNumber.HasValue ? (MessageNumber.Value & ~ObtarelLinkMsgId).ToString("00000") : "?????";
            var result = "({0}-{1}) {2}[{3}]".FormatWith(LoggerId, sMsgNum, ReceivedMoreThanOnce ? "(duplicate) " : "", Message);

            if (MessageNumber.HasValue)
                if ((MessageNumber.Value & ObtarelLinkMsgId) != 0)
                    return "SLOG " + result;

            return result;
        }
    }
}
