/*
 * Builds the subject line of each batched error e-mail from the log events in that batch. It also
 * raises an administrator SMS when exceptions appear after a batch that had none. OnPreSend
 * replaces Subject with a summary such as App started, STACK DUMP, 2 Bt, 3 ERRORS, 1 warnings, 10
 * events, then a Pmus list. Event levels are counted in buckets and marker texts are searched. PMU
 * ids and exception names come from PmuLoggingEventHelper. A static count of the previous batch's
 * exceptions, shared by all instances, decides whether the SMS is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Log4Net;
using Obtarel.Parsing;
using log4net.Core;
using IEnumerableExt = Obtarel.Extensions.IEnumerableExt;

namespace Obtarel.Pmu.Concentrator
{
    public class PmuSmtpAppender : DelayedSendSmtpAppender
    {
        /// <summary>
        /// Exception count from the last subject built. Being static, it spans all batches and all
        /// appender instances in the process.
        /// </summary>
        static int _previousExceptionCount = 0;

        public PmuSmtpAppender()
        {
        }

        protected override void OnPreSend(LoggingEvent[] events)
        {
            Subject = GetMailSubject(events);
        }

        protected override bool ShouldTreatMessageAsError(string message)
        {
            // Parser failure lines are excluded even though they carry the ERROR token.
            return message.Contains(" ERROR ") && !message.Contains("ERROR while parsing");
        }

        private static string GetMailSubject(LoggingEvent[] events)
        {
            using (var pooledStringBuilder = StringBuilderPool.GetPooledObject("MailSubject", 1024))
            {
                Dictionary<int, HashSet<string>> exceptionsPmuDictionary = null;
                var stringBuilder = pooledStringBuilder.Object;

                try
                {
                    int infoCount = 0;
                    int warnCount = 0;
                    int errorCount = 0;
                    int btCount = 0;
                    int sdCount = 0;
                    int exceptionCount = 0;
                    bool hasStackDump = false;
                    bool hasTrap = false;

                    for (int i = 0; i < events.Length; i++)
                    {
                        // Levels at or below Info, Debug included, count as info; Error and above,
                        // Fatal included, count as errors; everything in between counts as
                        // warnings. The closing events figure is only the info count.
                        int n = events[i].Level.Value;
                        if (n <= Level.Info.Value)
                            ++infoCount;
                        else if (n >= Level.Error.Value)
                            ++errorCount;
                        else
                            ++warnCount;

                        var msg = events[i].RenderedMessage;

                        // Start and end markers are appended as they are met, once per occurrence
                        // and in event order, so they lead the subject.
                        if (msg.StartsWith("App started", StringComparison.Ordinal))
                        {
                            stringBuilder.Append("App started, ");
                        }
                        else if (msg.StartsWith("App ended", StringComparison.Ordinal) || msg.StartsWith("APP ENDING", StringComparison.Ordinal))
                        {
                            stringBuilder.Append("App ended, ");
                        }

                        if (msg.Contains("StackDump") || msg.Contains("STACK DUMP"))
                        {
                            hasStackDump = true;
                        }

                        if (msg.Contains("TRAPALERT") || msg.Contains("TRAP:"))
                        {
                            hasTrap = true;
                        }


                        // Bt and SD frame markers are counted only on Error-level events.
                        if (n >= Level.Error.Value)
                        {
                            if (msg.Contains(" Bt:"))
                                ++btCount;

                            if (msg.Contains("SD FRAME ERROR"))
                                ++sdCount;
                        }

                       
                    }

                    if (hasStackDump)
                    {
                        stringBuilder.Append("STACK DUMP, ");
                    }
                    if (hasTrap)
                    {
                        stringBuilder.Append("TRAP, ");
                    }
                    int exceptionsPos = stringBuilder.Length;
                    if(exceptionCount > 0)
                    {
                        stringBuilder.Append(exceptionCount);
                        stringBuilder.Append(" EXCEPTIONS, ");
                    }
                    if (btCount > 0)
                    {
                        stringBuilder.Append(btCount);
                        stringBuilder.Append(" Bt, ");
                    }
                    if (sdCount > 0)
                    {
                        stringBuilder.Append(sdCount);
                        stringBuilder.Append(" SD ERRORS, ");
                    }


                    if (errorCount > 0)
                    {
                        stringBuilder.Append(errorCount);
                        stringBuilder.Append(" ERRORS, ");
                    }

                    if (warnCount > 0)
                    {
                        stringBuilder.Append(warnCount);
                        stringBuilder.Append(" warnings, ");
                    }

                    stringBuilder.Append(infoCount);
                    stringBuilder.Append(" events");


                    // PMU ids and exception names are gathered only when the batch has errors, and
                    // only from Error-level events.
                    if (errorCount > 0)
                    {
                        var mentioned = new HashSet<int>();
                        for (int i = 0; i < events.Length; i++)
                        {
                            var e = events[i];
                            if (e.Level < Level.Error)
                                continue;

                            // GetPmuId gives -1 when the message has no [Pmu tag. Such events are
                            // left out of the PMU list, but their exceptions are grouped under key
                            // -1.
                            int pmuId = PmuLoggingEventHelper.GetPmuId(e);
                            if (pmuId >= 0)
                            {
                                mentioned.Add(pmuId);
                            }


                            var msg = events[i].RenderedMessage;
                            if (msg.Contains("Exception"))
                            {
                                // When the ParserExceptions notification is switched off,
                                // ParserException events are neither counted nor named.
                                if (!SettingsHelper<Settings>.Current.Notifications.ParserExceptions && msg.Contains("ParserException"))
                                    continue;


                                ++exceptionCount;
                                exceptionsPmuDictionary = exceptionsPmuDictionary ?? new Dictionary<int, HashSet<string>>();
                                var set = exceptionsPmuDictionary.GetOrCreate(pmuId, () => new HashSet<string>());

                                // At most three distinct names are kept per PMU; later exceptions
                                // are still counted.
                                if (set.Count < 3)
                                {
                                    var s = PmuLoggingEventHelper.GetException(msg);
                                    // Only names ending in Exception are trimmed; the
                                    // NHibernateEx, Exc and X? results pass through unchanged.
                                    if (s.EndsWith("Exception", StringComparison.Ordinal))
                                        s = s.RemoveCharactersFromEnd(7);

                                    set.Add(s);
                                }
                            }
                        }

                        if (mentioned.Count > 0)
                        {
                            var mentionedStr = CommaSeparatedIntListSerializer.WithDashes.Serialize(mentioned, ",");

                            stringBuilder.Append(" (Pmus:");
                            stringBuilder.Append(mentionedStr);
                            stringBuilder.Append(")");
                        }
                    }


                    if (exceptionCount > 0)
                        stringBuilder.Insert(exceptionsPos, exceptionCount + " EXCEPTIONS, ");

                    if (exceptionCount > 0 && _previousExceptionCount == 0)
                    {
                        // We send SMS only if there are exceptions since a while, this prevents SMS sent on every iteration

                        using (var pooledStringBuilder2 = StringBuilderPool.GetPooledObject("SmsExceptions", 256))
                        {
                            var exSB = pooledStringBuilder2.Object;
                            exSB.Append("EX:");
                            // exceptionCount is nonzero only after the dictionary was created, so
                            // it is not null here. The text lists at most five PMU groups with up
                            // to three names each, in the form EX:#4-A,B; #-1-C, and the trailing
                            // separator is removed.
                            foreach (var pair in exceptionsPmuDictionary.Take(5))
                            {
                                var pmuId = pair.Key;
                                var exs = pair.Value.Take(3);

                                exSB.Append("#");
                                exSB.Append(pmuId);
                                exSB.Append("-");
                                exSB.Append(exs.StringJoin(','));
                                exSB.Append("; ");
                            }
                            if (exSB.EndsWith("; "))
                                exSB.Length -= 2;

                            AlarmNotifier.SendAdminSMS(AlarmType.Warning, Enumerable.Empty<int>(), exSB.ToString());
                        }
                    }

                    // Stored even when zero, so the next batch with exceptions after a clean batch
                    // sends an SMS again.
                    _previousExceptionCount = exceptionCount;
                }
                catch
                {

                }

                // Any failure while summarizing is swallowed, and the subject then holds whatever
                // was appended before the failure.
                return stringBuilder.ToString();
            }
        }
    }
}
