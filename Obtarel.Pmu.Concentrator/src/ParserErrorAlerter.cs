/*
 * Turns unparsed or skipped parser input for one PMU into error log entries and administrator text
 * messages. When data stays unparsed, OnContainsUnparsedData checks for both a stack dump and a
 * trap alert. For skipped data, OnSkipped checks only for a trap alert. Each hit is logged in full
 * with the PMU name in front. An SMS then goes out through the shared SmsAlerter, unless
 * PmuLogLimiter refuses it for this PMU and kind.
 */
using System;
using System.Text;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Concentrator
{
    internal class ParserErrorAlerter : ParserErrorLogger
    {
        readonly int _pmuId;
        readonly string _pmuName;

        public ParserErrorAlerter(int pmuId, ICompositeParserConsumer parser)
            : base(log4net.LogManager.GetLogger("ParseErrorAlerter"), parser)
        {
            _pmuId = pmuId;
            _pmuName = PmuLog.GetPmuName(pmuId);
        }

        protected override void OnStartLogMessage(StringBuilder sb)
        {
            sb.Append(_pmuName);
            base.OnStartLogMessage(sb);
        }

        protected override void OnContainsUnparsedData(IIndexable<byte> buffer)
        {
            CheckSTACK(buffer);
            CheckTRAPALERT(buffer);
        }

        protected override void OnSkipped(IParserResult result, IIndexable<byte> buffer)
        {
            CheckTRAPALERT(buffer);
        }

        void CheckSTACK(IIndexable<byte> buffer)
        {
            const string TACK  = "TACK:";

            // Only the first match is used; the dump runs from there to the end of the buffer.
            int i = buffer.IndexOf(System.Text.Encoding.ASCII.GetBytes(TACK).AsIndexable());
            if (i < 0)
                return;

            string x = null;
            using (var pooledStringBuilder = StringBuilderPool.GetPooledObject2k("CheckSTACK"))
            {
                var sb = pooledStringBuilder.Object;

                OnStartLogMessage(sb);
                sb.AppendLine("BUFFER CONTAINS A STACK DUMP!");
                // The byte 'S' is put before the slice that starts at the match, so the logged
                // text reads STACK: and then the dump, whatever byte came before the match.
                buffer = ObjectExt.AsSingleEnumerable((byte) 'S').AsIndexable().Concat(buffer.Offset(i));
                AppendAsAscii(buffer, buffer.Length, sb);
                // The text is copied out before the pooled builder is returned at the end of the
                // using block.
                x = sb.ToString();
            }

            _logger(log4net.Core.Level.Error, x);

            if (PmuLogLimiter.IsAllowed(_pmuId, "StackDump", 2, 600))
            {
                // The time in the SMS is UTC, not local time.
                SmsAlerter.Instance.SendSms(SmsAlerter.AdminSmsNumbers, String.Format("{0} STACK DUMP at {1:HH:mm:ss} IZ REAL", _pmuName, TimeProvider.UtcNow));
            }
            else
            {
                _logger(log4net.Core.Level.Info, "TRAP rate limit, STACK DUMP SMS will not be sent");
            }
        }

        void CheckTRAPALERT(IIndexable<byte> buffer)
        {
            const string TRAPALERT = "TRAPALERT:";
            int i = buffer.IndexOf(System.Text.Encoding.ASCII.GetBytes(TRAPALERT).AsIndexable());
            if (i < 0)
                return;

            buffer = buffer.Offset(i);
            
            string x = null;
            using (var pooledStringBuilder = StringBuilderPool.GetPooledObject2k("CheckTRAPALERT"))
            {
                var sb = pooledStringBuilder.Object;
                OnStartLogMessage(sb);
                sb.AppendLine("BUFFER CONTAINS TRAPALERT!");
                AppendAsAscii(buffer, buffer.Length, sb);
                x = sb.ToString();
            }

            _logger(log4net.Core.Level.Error, x);
      
            // The SMS carries only the first 16 bytes from the marker, sanitized to ASCII, plus an
            // ellipsis when more follows. For example, the 27-byte buffer TRAPALERT:overtemp
            // sensor 3 becomes TRAPALERT:overte...
            var begining = buffer.Take(16).ToAsciiSanitizedString();
            if(buffer.Length > 16)
                begining += "...";


            // Uses its own key and limit values, separate from the stack dump check.
            if (PmuLogLimiter.IsAllowed(_pmuId, "UnparsedTrap", 1, 600))
            {
                SmsAlerter.Instance.SendSms(SmsAlerter.AdminSmsNumbers, String.Format("{0} {1:HH:mm:ss}: {2}", _pmuName, TimeProvider.UtcNow, begining));
            }
            else
            {
                _logger(log4net.Core.Level.Info, "TRAP rate limit, Unparsed TRAP SMS will not be sent");
            }
        }
    }
}
