/*
 * Polls the repositories on a timer created with a two-minute interval and sends SMS and e-mail
 * alerts about newly found events to each subscribed user. Each tick first handles unsent diff
 * events between two PMUs, then pending event groups, and each pass uses its own repository
 * session. For every user and notification it builds a trend URL around the event start and
 * shortens it through the URL mapping repository. It then texts a non-empty phone number and mails
 * a non-empty address. Records are flagged as sent and saved in one batch only after the whole
 * send loop has finished, and private helpers render the mail bodies and short quantity labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;
using Obtarel.Timers;
using Obtarel.Pmu.Analysis;
using Obtarel.Pmu.Entities.Comparers;
using Obtarel.Core;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Concentrator
{
    /// <summary>
    /// Owns its poll timer, so disposing an instance is what stops the polling.
    /// </summary>
    class TriggeredEventNotifier : IDisposable
    {
        /// <summary>
        /// Created and started in the constructor, so polling starts as soon as the instance
        /// exists; Dispose is the only place that stops it.
        /// </summary>
        private readonly Timer _newEventsPollTimer;
        private readonly IRepoFactory _repoFactory;

        /// <summary>
        /// Volatile so that a Dispose on one thread is visible to others; it is set only after the
        /// timer is released, and a second Dispose returns early.
        /// </summary>
        private volatile bool _disposed;

        public TriggeredEventNotifier(IRepoFactory repoFactory)
        {
            this._repoFactory = repoFactory;
            _newEventsPollTimer = new Timer("TriggeredEventNotifier_newEventsPollTimer",
                TimeSpan.FromMinutes(2), ConcurrencyMode.SingleThreaded);
            // The handler is attached before Start so that the first tick already reaches it.
            _newEventsPollTimer.Elapsed += EventsPollTimer_Elapsed;
            _newEventsPollTimer.Start();
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing || _disposed)
            {
                return;
            }

            // The handler is detached before the timer is disposed, so no further tick reaches
            // this instance after Dispose.
            _newEventsPollTimer.Elapsed -= EventsPollTimer_Elapsed;
            _newEventsPollTimer.Dispose();
            _disposed = true;
        }

        /// <summary>
        /// Runs the diff pass before the group pass. An exception that the diff pass throws outside
        /// its try block (loading unsent events or admin contacts, or the final UpdateMultiple)
        /// escapes from here, and the group pass is then skipped for that tick.
        /// </summary>
        private void EventsPollTimer_Elapsed(object sender, ElapsedEventArgs args)
        {
            SendDiffEventNotifications();
            SendEventNotifications();
        }

        private void SendDiffEventNotifications()
        {
            using (var session = this._repoFactory.OpenSession())
            {
                var diffEventRepo = session.GetRepo<IDiffEventRepo>();
                // Materialized so that the same list is iterated for sending and then flagged
                // afterwards.
                var allEvents = diffEventRepo.GetUnsentEvents().ToList();
                if (allEvents.Count == 0) return;
                Log.Info("Found ", allEvents.Count, " diff events for notification");
                var allAdminContacts = session.GetRepo<ICampaignRepo>().GetAdminContacts().ToList();

                try
                {
                    var campaignRepo = session.GetRepo<ICampaignRepo>();
                    var urlMappingRepo = session.GetRepo<IUrlMappingRepo>();
                    var powerlineRepo = session.GetRepo<IC37powerLineRepo>();

                    // Expands each event into its notification entries and groups them by user,
                    // using the User type's equality. A user subscribed to two events gets two
                    // separate messages on each channel.
                    var groupedByContact = allEvents.SelectMany(e => campaignRepo.GetNotificationsForDiffEvent(e)).ToLookup(n => n.User);
                    foreach (var kvp in groupedByContact)
                    {
                        var user = kvp.Key;
                        Log.Info("  - now sending for user ", user.Name);
                        var notifications = kvp.ToList();
                        if (notifications.Count == 0)
                        {
                            Log.Info("  - nothing to send");
                            continue;
                        }

                        foreach (var notificationInfo in notifications)
                        {
                            // The same fixed definitions go into the trend link for every diff
                            // event, whoever the user is.
                            var userVisibleDefinitions = "ipossymmag_abs,ipossymmag_vadd,ipossymmag_sadd";
                            var e = notificationInfo.Event;
                            var pmus = new List<int>() { e.LeftPmuId, e.RightPmuId };

                            // Times are in the tick units that the group pass derives from
                            // DateTime.Ticks, so 10_000_000 is one second; a start at T gives the
                            // window T−1 s to T+1 s.
                            var range = Range.Create(e.TimeStarted - 10_000_000L, e.TimeStarted + 10_000_000L);
                            var trendDomain = SettingsHelper<Settings>.Current.Notifications.TrendLinkDomain;
                            var fullUrl = urlMappingRepo.GetTrendUrl(range, userVisibleDefinitions, pmus, "hops/diferencijalna", trendDomain);
                            Log.Info("Creating short url for: " + fullUrl);
                            // The key is requested with a per-event label, diffevt-<Id>. The short
                            // URL is the trend domain, then /s/, then that key.
                            var shortUrl = trendDomain + "/s/" + urlMappingRepo.GetOrCreateKeyForUrl(fullUrl, $"diffevt-{e.Id}");




                            // Falls back to an in-memory powerline named Unknown powerline when
                            // the PMU pair has no record, so the messages can still name one. The
                            // fallback is never saved.
                            var powerline = powerlineRepo.GetByPmuPair(pmus[0], pmus[1]) ?? new C37powerLine()
                            {
                                LeftPmuId = pmus[0],
                                RightPmuId = pmus[1],
                                Name = "Unknown powerline"
                            };

                            // The two channels are independent: a user with both a phone and a
                            // mail address gets both messages. A user with neither gets nothing,
                            // yet the event is still flagged below.
                            if (!user.NotificationPhone.IsNullOrEmpty())
                            {
                                var msg =
                                    $" Diff.event powerline {powerline} . Url: { shortUrl.Replace("http://", "").Replace("https://", "") }";
                                AlarmNotifier.SendSMS(
                                    AlarmType.Event,
                                    e.TimeStarted.ToDateTimeUtc(),
                                    user.NotificationPhone,
                                    pmus,
                                    msg);
                            }

                            if (!user.NotificationMail.IsNullOrEmpty())
                            {
                                AlarmNotifier.SendEmail(
                                    AlarmType.Event,
                                    e.TimeStarted.ToDateTimeUtc(),
                                    user.NotificationMail,
                                    "Alvedex: new DIFF event on Powerline " + powerline,
                                    RenderMailMessage(e, powerline, shortUrl));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // Because nothing is flagged, any notifications already sent before the
                    // exception are sent again when the batch is retried.
                    return;
                }

                // Events are flagged only when sending completed; a pass that threw returns above
                // without flagging, so the events are picked up again on the next poll.
                foreach (var e in allEvents)
                {
                    e.NotificationSent = true;

                }
                // Every loaded event is flagged, including events with no subscribed user, so none
                // of them is loaded again. All of them are saved in one call.
                diffEventRepo.UpdateMultiple(allEvents);
            }
        }








        private readonly static ILog Log = LogManager.GetLogger(typeof(TriggeredEventNotifier));

        /// <summary>
        /// Loads groups using a cutoff five minutes in the past and holds back groups whose
        /// notifications are all still waiting. It sends the rest per user and only then flags the
        /// remaining groups. Errors inside the outer try are logged and swallowed.
        /// </summary>
        private void SendEventNotifications()
        {
            using (var session = this._repoFactory.OpenSession())
            {
                // Give 5 minutes for all events to appear
                var threshold = TimeProvider.UtcNow.AddMinutes(-5).Ticks;
                var eventGroupRepo = session.GetRepo<IEventGroupRepo>();
                // The cutoff is passed as DateTime ticks; how it narrows the groups is decided by
                // the repository.
                var allGroups = eventGroupRepo.FindGroupsWithoutNotificationSent(threshold).ToList();
                if (allGroups.Count == 0) return;
                Log.Info("Found ", allGroups.Count, " event groups for notification");

                try
                {
                    var campaignRepo = session.GetRepo<ICampaignRepo>();
                    var urlMappingRepo = session.GetRepo<IUrlMappingRepo>();

                    // Pairs each group (First) with its notification list (Second), so the
                    // readiness filter and the send loop share one lookup per group.
                    var allEventGroupContactPairs = allGroups.Select(g => Tuple.Create(g, campaignRepo.GetNotificationsForGroup(g))).ToList();

                    {
                        // A group is held back only when it has at least one notification and
                        // every one of them is NotReadyToSend with a user-visible event still
                        // lacking a Duration. For example, a group with one ready and one waiting
                        // notification is sent. A group with no notifications is not held back, so
                        // it is flagged below without any message being sent.
                        var groupsWhichAreNotReady = allEventGroupContactPairs.Where(kvp => kvp.Second.Count > 0 && kvp.Second.All(evt => evt.NotReadyToSend && evt.UserVisibleEvents.Any(e => !e.Duration.HasValue))).Select(kvp => kvp.First.Id).ToHashSet();
                        if (groupsWhichAreNotReady.Count > 0)
                        {
                            Log.Info($"  - {groupsWhichAreNotReady.Count} are not yet ready");
                            // Held-back groups are removed from both lists, so they are neither
                            // sent nor flagged and come back on a later poll. When nothing
                            // remains, the method returns without saving.
                            allGroups.RemoveAll(g => groupsWhichAreNotReady.Contains(g.Id));
                            if (allGroups.Count == 0) return;
                            allEventGroupContactPairs.RemoveAll(g => groupsWhichAreNotReady.Contains(g.First.Id));
                        }
                    }


                    var groupedByContact = allEventGroupContactPairs.SelectMany(t => t.Second).ToLookup(n => n.User);
                    var d = groupedByContact.SelectMany(n => n).Distinct(e => e.Group.Id).ToList();
                    try
                    {


                        foreach (var kvp in groupedByContact)
                        {
                            var user = kvp.Key;
                            Log.Info("  - now sending for user ", user.Name);
                            var notifications = kvp.ToList();
                            if (notifications.Count == 0)
                            {
                                Log.Info("  - nothing to send");
                                continue;
                            }

                            foreach (var n in notifications)
                            {

                                // SMS labels: definitions are ordered by QuantityPriorityComparer,
                                // mapped through GetSimpleQuantityInfo, then de-duplicated on the
                                // label text in first-occurrence order. Two definitions that both
                                // map to U+(magn) therefore appear once.
                                var commonUserDefinitions = n.UserVisibleDefinitions.OrderBy(v => v, new QuantityPriorityComparer()).Select(GetSimpleQuantityInfo).Distinct().ToList();


                                var trendDomain = SettingsHelper<Settings>.Current.Notifications.TrendLinkDomain;
                                // The window runs from 100_000_000 ticks (10 s) before the group's
                                // first start to 400_000_000 ticks (40 s) after it, 50 s in all.
                                var range = Range.Create(n.Group.FirstTimeStarted - 100_000_000L, n.Group.FirstTimeStarted + 400000000L);
               
            
                                
                                // Unlike the diff pass, this link uses the notification's own
                                // definitions and PMUs, with null where the diff pass gives a
                                // path.
                                var fullUrl = urlMappingRepo.GetTrendUrl(range, n.UserVisibleDefinitions, n.UserVisiblePmus, null, trendDomain);

                                Log.Info("Creating short url for: " + fullUrl);
                                // The label is evtgroup-<Id>, so every user notified about one
                                // group requests the key with the same label and URL.
                                var shortUrl1 = trendDomain + "/s/" + urlMappingRepo.GetOrCreateKeyForUrl(fullUrl, $"evtgroup-{n.Group.Id}");

                                if (!user.NotificationPhone.IsNullOrEmpty())
                                {
                                    var msg = $" Quantities: " +
                                              commonUserDefinitions.Distinct().StringJoin(",")
                                              + ". Url: " + $"{ shortUrl1.Replace("http://", "").Replace("https://", "") }";
                                    AlarmNotifier.SendSMS(
                                        AlarmType.Event,
                                        n.Group.FirstTimeStarted.ToDateTimeUtc(),
                                        user.NotificationPhone,
                                        n.UserVisiblePmus,
                                        msg);
                                }

                                if (!user.NotificationMail.IsNullOrEmpty())
                                {
                                    AlarmNotifier.SendEmail(
                                        AlarmType.Event,
                                        n.Group.FirstTimeStarted.ToDateTimeUtc(),
                                        user.NotificationMail,
                                        "Alvedex: new triggered event on PMU(s) #" + CommaSeparatedIntListSerializer.WithDashes.Serialize(n.UserVisiblePmus, ","),
                                        RenderMailMessage(n, shortUrl1));
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.Error(ex);
                        return;
                    }

                    // As with diff events, groups are flagged only if the send loop completed.
                    // Any exception thrown before this point, including in the send loop, leaves
                    // them unflagged for the next poll.
                    foreach (var g in allGroups)
                    {
                        g.NotificationSent = true;

                    }
                    // Saved in one call after all flags are set. A failure here reaches the outer
                    // catch, which only logs it, so the groups stay unflagged.
                    eventGroupRepo.UpdateMultiple(allGroups);
                }
                catch (Exception ex)
                {
                    // Catches failures from the per-group notification lookups, the readiness
                    // filter and the save. They are logged and not rethrown, so the timer handler
                    // returns normally. Loading the groups happens outside this try and can still
                    // throw to the caller.
                    Log.Error(ex);
                }
                
            }
        }

        /// <summary>
        /// Builds the diff-event mail: id and start time, start value in amperes, and the trend
        /// link. It then adds the powerline, the last known measurement group name for each of its
        /// PMUs, and a fixed footer.
        /// </summary>
        private string RenderMailMessage(DiffEvent e, C37powerLine powerline, string url)
        {
            // ToString is called inside the using block, while the pooled builder is still held.
            using (var pooledBuilder = StringBuilderPool.GetPooledObject2k())
            {
                var sb = pooledBuilder.Object;

                sb.Append("Diff event ID#");
                sb.Append(e.Id);
                sb.Append(" started on ");
                sb.Append(e.TimeStarted.ToDateTimeUtc().ToSortableUTCString());
                sb.Append(".");
                this.AppendNewLine(sb);
                sb.Append($"Starting operate current was: ");
                // The #.# pattern keeps at most one decimal digit, so 512.46 gives 512.5.
                sb.AppendFormat( $"{e.StartValue.ToStringInvariant("#.#")}");
                sb.Append($" A");
                this.AppendNewLine(sb);


                sb.Append($"Visit the following link to view related trends: ");
                sb.Append(url);
                sb.Append(" .");
                this.AppendNewLine(sb);
                this.AppendNewLine(sb);
                sb.Append("Powerline: ");
                sb.Append(powerline);
                sb.Append(":");

                // The repository comes straight from the factory, outside the caller's session. If
                // a lookup throws, or returns null so that reading Name throws, the caller's catch
                // leaves the whole batch unflagged.
                var cache = this._repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();

                var pmus = powerline.EnumeratePmus();
                foreach (var pmu in pmus)
                {
                    var measGroup = cache.GetLastMeasurementGroupForDevice(pmu);
                    sb.Append(" - PMU#");
                    sb.Append(pmu);
                    sb.Append(" \"");
                    sb.Append(measGroup.Name);
                    sb.Append("\"");
                    this.AppendNewLine(sb);
                }
                


                this.AppendNewLine(sb);
                this.AppendNewLine(sb);
                sb.Append("-----");
                this.AppendNewLine(sb);
                sb.Append("This is an automated mail message. Please do not reply to this mail.");
                this.AppendNewLine(sb);
                sb.Append("You are receiving this mail because you have been registered for Alvedex event notification. To unsubscribe, please send us a request at support@notifications.example.");
                this.AppendNewLine(sb);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds the group mail: id and first start, trend link, and quantity labels in definition
        /// order (not priority-sorted as in the SMS). It then adds the PMU list with measurement
        /// group names, each user-visible event rendered by RenderEvent, and the footer.
        /// </summary>
        private string RenderMailMessage(EventNotificationInfo n, string url)
        {
            using (var pooledBuilder = StringBuilderPool.GetPooledObject2k())
            {
                var sb = pooledBuilder.Object;

                sb.Append("Group event ID#");
                sb.Append(n.Group.Id);
                sb.Append(" started on ");
                sb.Append(n.Group.FirstTimeStarted.ToDateTimeUtc().ToSortableUTCString());
                sb.Append(".");
                this.AppendNewLine(sb);
                sb.Append($"Visit the following link to view related trends: ");
                sb.Append(url);
                sb.Append(" .");

                this.AppendNewLine(sb);
                this.AppendNewLine(sb);
                sb.Append("Affected quantities: ");
                sb.Append(n.UserVisibleDefinitions.Select(GetSimpleQuantityInfo).Distinct().StringJoin(", "));
                this.AppendNewLine(sb);
                sb.Append("PMU devices: #");
                sb.Append(CommaSeparatedIntListSerializer.WithDashes.Serialize(n.UserVisiblePmus, ", "));
                sb.Append(":");
                this.AppendNewLine(sb);

                var cache = this._repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();

                foreach (var pmu in n.UserVisiblePmus)
                {
                    var measGroup = cache.GetLastMeasurementGroupForDevice(pmu);
                    sb.Append(" - PMU#");
                    sb.Append(pmu);
                    sb.Append(" \"");
                    sb.Append(measGroup.Name);
                    sb.Append("\"");
                    this.AppendNewLine(sb);
                }

                this.AppendNewLine(sb);

                // AppendLine ends this heading with a plain newline; the AppendNewLine after it
                // then adds a line holding only three spaces.
                sb.AppendLine("Individual events:");
                this.AppendNewLine(sb);

                foreach (var ev in n.UserVisibleEvents)
                {
                    
                    this.RenderEvent(sb, ev);
                }


                this.AppendNewLine(sb);
                this.AppendNewLine(sb);
                sb.Append("-----");
                this.AppendNewLine(sb);
                sb.Append("This is an automated mail message. Please do not reply to this mail.");
                this.AppendNewLine(sb);
                sb.Append("You are receiving this mail because you have been registered for Alvedex event notification. To unsubscribe, please send us a request at support@notifications.example.");
                this.AppendNewLine(sb);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Every line break in the mail bodies goes through here, so each line ends with three
        /// spaces before the environment newline.
        /// </summary>
        private void AppendNewLine(StringBuilder sb)
        {
            sb.AppendLine("   ");
        }

        /// <summary>
        /// Writes one event as a block: PMU and start time, id and rendered rule, and the start
        /// value formatted for the rule's left value. TimeStarted must have a value, because .Value
        /// throws otherwise.
        /// </summary>
        private void RenderEvent(StringBuilder sb, Event e)
        {
            sb.Append(" - PMU #");
            sb.Append(e.AnalysisRule.LeftValue.PmuId);
            sb.Append(" at ");
            sb.Append((e.TimeStarted.Value).ToDateTimeUtc().ToSortableUTCString());
            sb.Append(":");
            this.AppendNewLine(sb);
            sb.Append($"   Event id ");
            sb.Append(e.Id);
            sb.Append(", ");
            e.AnalysisRule.RenderRule(sb, false, false);
            this.AppendNewLine(sb);
            sb.Append($"   Started with value: ");
            AnalysisRule.RenderValue(sb, e.StartValue, e.AnalysisRule.LeftValue, false);
            sb.Append(" at ");
            sb.Append((e.TimeStarted.Value).ToDateTimeUtc().ToSortableUTCString());
            sb.Append(".");

            // An event that is still running has no Duration and gets no end line; the group pass
            // can still send it when the group was not held back.
            if (e.Duration.HasValue)
            {
                this.AppendNewLine(sb);
                sb.Append($"   Event ended at ");
                // The end is the start plus the duration in the same ticks, so a duration of
                // 20_000_000 ends 2 s after the start.
                sb.Append((e.TimeStarted.Value + e.Duration.Value).ToDateTimeUtc().ToSortableUTCString());
                sb.Append(".");
            }


            this.AppendNewLine(sb);

            this.AppendNewLine(sb);
        }

        /// <summary>
        /// Builds a short label from the quantity letter, the vector suffix and the property in
        /// parentheses. For example, Voltage, Positive, Magnitude gives U+(magn); Frequency,
        /// Positive gives Freq+; Current, Single, Angle gives I.
        /// </summary>
        private string GetSimpleQuantityInfo(ValueDefinition arg)
        {
            using (var pooledSb = StringBuilderPool.GetPooledObject1k())
            {
                var sb = pooledSb.Object;

                
                sb.Append(GetQuantityInfo(arg.Quantity));
                sb.Append(GetVectorTypeShort(arg.VectorType));

                if (arg.Property != AnalysisProperty.None
                    && arg.Quantity != QuantityType.Frequency 
                    && arg.VectorType != AnalysisVectorType.Harmonic
                    && arg.VectorType != AnalysisVectorType.Single)
                {
                    sb.Append("(");
                    sb.Append(GetPropertyInfo(arg.Property));
                    sb.Append(")");
                }
                
                return sb.ToString();
            }
        }

        /// <summary>
        /// Any other vector type, Harmonic and Single included, adds no suffix.
        /// </summary>
        private static string GetVectorTypeShort(AnalysisVectorType analysisVectorType)
        {
            switch (analysisVectorType)
            {
                case AnalysisVectorType.Positive:
                    return "+";
                case AnalysisVectorType.Negative:
                    return "-";
                case AnalysisVectorType.Zero:
                    return "o";
                default:
                    return "";
            }
        }

        /// <summary>
        /// An unlisted quantity yields an empty string, so the label then starts with the vector
        /// suffix or is empty altogether.
        /// </summary>
        private static string GetQuantityInfo(QuantityType analysisQuantity)
        {
            switch (analysisQuantity)
            {
                case QuantityType.Voltage:
                    return "U";
                case QuantityType.Current:
                    return "I";
                case QuantityType.Frequency:
                    return "Freq";
                case QuantityType.HarmonicVoltage:
                    return "Vharm";
                case QuantityType.HarmonicCurrent:
                    return "Iharm";
                case QuantityType.THDVoltage:
                    return "Vthd";
                case QuantityType.THDCurrent:
                    return "Ithd";
                case QuantityType.Active:
                    return "P";
                case QuantityType.Reactive:
                    return "Q";
                default:
                    return "";
            }
        }

        /// <summary>
        /// None and any unlisted property give an empty string; GetSimpleQuantityInfo already skips
        /// None before calling this.
        /// </summary>
        private static string GetPropertyInfo(AnalysisProperty analysisProperty)
        {
            switch (analysisProperty)
            {
                case AnalysisProperty.Angle:
                    return "angle";
                case AnalysisProperty.Magnitude:
                    return "magn";
                case AnalysisProperty.Frequency:
                    return "f";
                default:
                    return "";
            }
        }
    }
}
