/*
 * Builds alarm notifications for PMUs and sends them by SMS and mail in the background. Callers
 * pass contacts directly, or pass PMU ids, in which case contacts come from the campaign
 * repository plus the admin contacts and are merged per phone number and per mail address. Each
 * message becomes an AlarmMsg in a queue that SendQueueAsync sends on a separate task, so callers
 * return at once. The GetPrefix overloads build the machine, time and level header used as SMS
 * prefix or mail subject.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Concentrator
{
    internal class AlarmNotifier
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(AlarmNotifier));

        #region Fields

        private readonly IRepoFactory _repoFactory;
        /// <summary>
        /// Filled on the first GetPrefix call and then shared by all instances.
        /// </summary>
        private static string MachineName = null;

        #endregion

        #region Ctor

        public AlarmNotifier(IRepoFactory repoFactory)
        {
            _repoFactory = repoFactory;
        }

        /// <summary>
        /// Queues two entries per contact, one for its notification phone and one for its
        /// notification mail, with no prefix; the SMS entry has no subject, so only the message
        /// text is sent.
        /// </summary>
        public static void Notify(IEnumerable<Contact> contacts, string emailSubject, string message)
        {
            var queue = new List<AlarmMsg>();
            queue.AddRange(contacts.Select(c => new AlarmMsg { Phone = c.NotificationPhone, Message = message }));
            queue.AddRange(contacts.Select(c => new AlarmMsg { EMail = c.NotificationMail, Subject = emailSubject, Message = message }));
            SendQueueAsync(queue);
        }
        /// <summary>
        /// Returns without opening a session when pmus is empty.
        /// </summary>
        public void Notify(AlarmType level, NotificationType type, IEnumerable<int> pmus, string message)
        {
            var list = pmus.ToList();
            if (list.Count == 0)
                return;
            list.Sort();
            using (IRepoSession session = _repoFactory.OpenSession())
            {
                ICampaignRepo repo = session.GetRepo<ICampaignRepo>();
                var contacts = list.Select(id => repo.GetCurrentContactsForPmu(id, type).Select(c => new { Contact = c, PmuId = id }).ToList())
                    .SelectMany(x => x).ToList();

                // Holds pairs of notification phone and PMU id from the repository contacts; the
                // admin loop checks it before adding an admin contact for a PMU.
                var justContacts = new HashSet<Tuple<string, int>>(contacts.Where(c => c.Contact.NotificationPhone != null).Select(c => Tuple.Create(c.Contact.NotificationPhone, c.PmuId)));

                foreach (Contact adminContact in repo.GetAdminContacts())
                {
                    foreach (int pmuId in pmus)
                    {
                        if (!justContacts.Contains(Tuple.Create(adminContact.ContactPhone, pmuId)))
                            contacts.Add(new { Contact = adminContact, PmuId = pmuId });
                    }
                }
                // Grouping merges a recipient's PMUs, so a phone listed for PMUs 3 and 5 gets one
                // SMS whose prefix names both ids.
                var emails = contacts.Where(x => x.Contact.NotificationPhone != null).GroupBy(x => x.Contact.NotificationPhone).ToList();
                var mails = contacts.Where(x => x.Contact.NotificationMail != null).GroupBy(x => x.Contact.NotificationMail).ToList();

                var queue = new List<AlarmMsg>();
                queue.AddRange(emails.Select(g => new AlarmMsg
                {
                    Phone = g.Key,
                    Subject = GetPrefix(level, g.Select(x => x.PmuId).Distinct()),
                    Message = message
                }));
                queue.AddRange(mails.Select(g => new AlarmMsg
                {
                    EMail = g.Key,
                    Subject = GetPrefix(level, g.Select(x => x.PmuId).Distinct()),
                    Message = message
                }));
                SendQueueAsync(queue);
            }
        }
        public void Notify(AlarmType level, NotificationType type, int pmuId, string message)
        {
            Notify(level, type, pmuId.Yield(), message);
        }
        /// <summary>
        /// Per entry the mail is tried before the SMS; each entry holds only a phone or only an
        /// address, so one of the two calls returns without sending.
        /// </summary>
        private static void SendQueueAsync(List<AlarmMsg> queue)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                foreach (var alarmMsg in queue)
                {
                    SendMail(alarmMsg.EMail, alarmMsg.Subject, alarmMsg.Message);
                    SendSMS(alarmMsg.Phone, alarmMsg.Subject, alarmMsg.Message);
                }
            });
        }

        /// <summary>
        /// Joins machine name, the timestamp as yyyy-MM-dd HH:mm:ss in invariant culture and the
        /// level tag, ending with a space; with no timestamp TimeProvider.UtcNow is used.
        /// </summary>
        public static string GetPrefix(AlarmType type, DateTime? timestamp = null)
        {
            MachineName = MachineName ?? Environment.MachineName.ToUpperInvariant().Replace("ALVEDEX", "W");
            timestamp = timestamp ?? TimeProvider.UtcNow;

            return "{0} [{1:yyyy-MM-dd HH:mm:ss}] {2} ".FormatWith(CultureInfo.InvariantCulture, MachineName, timestamp, GetType(type));
        }
        /// <summary>
        /// Any level other than the four handled here gives "?".
        /// </summary>
        public static string GetType(AlarmType type)
        {
            switch (type)
            {
                case AlarmType.Failure: return "ERROR!";
                case AlarmType.Info: return "(i)";
                case AlarmType.Warning: return "WARN:";
                case AlarmType.Event: return "Event:";
                default: return "?";
            }
        }
        /// <summary>
        /// Adds nothing for no ids, "PMU#7" for the single id 7, and for several ids their count
        /// plus the dash-serialized list. The sequence is enumerated more than once.
        /// </summary>
        public static string GetPrefix(AlarmType type, IEnumerable<int> pmus, DateTime? timestamp = null)
        {
            var count = pmus.Count();
            if (count == 0)
                return GetPrefix(type, timestamp);
            if (count == 1)
                return GetPrefix(type, timestamp) + "PMU#" + pmus.First();
            return GetPrefix(type, timestamp) + "{0} PMUs (PMU{1}): ".FormatWith(pmus.Count(), CommaSeparatedIntListSerializer.WithDashes.Serialize(pmus, ","));
        }
        private static string GetPrefix(Campaign campaign, MeasurementGroup pmu, int pmuId, AlarmType type)
        {
            return GetPrefix(type) + "PMU#{0} ".FormatWith(pmuId) + "'{0}{1}/{2}'".FormatWith(campaign.ParentCustomer.Coalesce(c => c.Key + "/", ""), campaign.Name, pmu.Name).ToLowerInvariant().Replace(" ", "-");
        }
        /// <summary>
        /// Errors are logged, not rethrown, so one failed send does not stop the rest of the queue;
        /// a non-empty subject is joined to the message with a space.
        /// </summary>
        private static void SendSMS(string phone, string subject, string message)
        {
            try
            {
                if (phone.IsNullOrEmpty()) return;
                SmsAlerter.Instance.SendSms(phone.Yield(), subject.IsNullOrEmpty() ? message : subject + " " + message);
            }
            catch (Exception ex) { Log.Error("Error while sending {0} to {1}".FormatWith(message, phone), ex); }
        }
        private static void SendMail(string mail, string subject, string message)
        {
            try
            {
                if (!mail.IsNullOrEmpty()) Log4Net.DelayedSendSmtpAppender.SendCustomMail(message, subject, mail);
            }
            catch (Exception ex) { Log.Error("Error while sending {0} to {1}".FormatWith(message, mail), ex); }
        }
        #endregion

        /// <summary>
        /// Sends on the calling thread, prefixed with the current time and the PMU list.
        /// </summary>
        public static void SendAdminSMS(AlarmType type, IEnumerable<int> pmus, string msg)
        {
            var prefix = GetPrefix(type, pmus);
            SmsAlerter.Instance.SendSms(SmsAlerter.AdminSmsNumbers, prefix + msg);
        }
        public static void SendSMS(AlarmType type, DateTime timestamp, string number, IEnumerable<int> pmus, string msg)
        {
            var prefix = GetPrefix(type, pmus, timestamp);
            SmsAlerter.Instance.SendSms(number.Yield(), prefix + msg);
        }
        internal static void SendEmail(AlarmType @event, DateTime timestamp, string mail, string subject, string msg)
        {
            SendMail(mail, subject, msg);
        }
        /// <summary>
        /// One queued notification; Subject serves as mail subject or SMS prefix.
        /// </summary>
        private class AlarmMsg
        {
            public string Phone { get; set; }
            public string EMail { get; set; }
            public string Subject { get; set; }
            public string Message { get; set; }
        }
    }
}
