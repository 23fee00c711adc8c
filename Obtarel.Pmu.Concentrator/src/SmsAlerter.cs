/*
 * Sends text messages to given numbers through a provider chosen per number, and keeps each failed
 * message as an XML file on disk for a later retry. The single instance is created by the static
 * constructor and starts a 15-minute timer. On each tick, at most one queued file is resent,
 * guarded by a named mutex per file. SendSms first asks a rate limiter, then tries each number and
 * queues the ones that fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Utilities.RateLimiting;
using log4net;
using RestSharp;
using Obtarel.Timers;
using Twilio;

namespace Obtarel.Pmu.Concentrator
{
    public class SmsAlerter : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SmsAlerter));
        /// <summary>
        /// Creating this single instance starts the resend timer, so any use of SmsAlerter starts
        /// background retries.
        /// </summary>
        private static readonly SmsAlerter _instance;
        static readonly IIndexable<string> _adminSmsNumbers;

        /// <summary>
        /// Cached on the first read of UnsentSmsQueuePath. The value always ends in a backslash, so
        /// file names can be appended directly.
        /// </summary>
        string _unsentSmsQueuePath;
        readonly Obtarel.Timers.Timer _unsentCheckTimer;
        readonly RateLimiter _smsLimiter;

        SmsAlerter()
        {
            _smsLimiter = new RateLimiter("SmsAlerter", 10, 120);
            // Each tick resends at most one file, so this interval limits how fast queued messages
            // drain.
            _unsentCheckTimer = new Obtarel.Timers.Timer("SmsAlerter_unsentCheckTimer", TimeSpan.FromMinutes(15), ConcurrencyMode.Exclusive);
            _unsentCheckTimer.Elapsed += (s, e) =>
            {
                ResendQueuedUnsentMessages();
            };
            _unsentCheckTimer.Start();
        }

        static SmsAlerter()
        {
            _adminSmsNumbers = new string[] {"+15550100001", "+15550100002"}.AsIndexable();
            _instance = new SmsAlerter();
        }

        public static SmsAlerter Instance
        {
            get { return _instance; }
        }

        public virtual string UnsentSmsQueuePath
        {
            get
            {
                if (_unsentSmsQueuePath == null)
                {
                    // Stablea config path nemoj mjenjati jer onda se queue za poslati SMS izgubi
                    var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                    // GetType gives the runtime type, and its first two dot-separated segments
                    // name the folder. For Obtarel.Pmu.Concentrator.SmsAlerter that is
                    // Obtarel.Pmu, which gives AppDataRoamingPath plus Obtarel.Pmu\UnsentSms\. The
                    // assembly name is used only when the type name has no dot.
                    var typeName = GetType().FullName;

                    string namespaceName = assemblyName;
                    var parts = typeName.Split(new[] {'.'});
                    if (parts.Length > 1)
                    {
                        namespaceName = String.Join(".", parts.Take(2).ToArray());
                    }

                    string path = PathHelper.AppDataRoamingPath + namespaceName;
                    PathHelper.EnsureFolderExistsForFolder(path);
                    path += @"\UnsentSms";
                    PathHelper.EnsureFolderExistsForFolder(path);
                    path += @"\";
                    _unsentSmsQueuePath = path;
                }

                return _unsentSmsQueuePath;
            }
        }

        public static IIndexable<string> AdminSmsNumbers
        {
            get { return _adminSmsNumbers; }
        }

        public void SendSms(IEnumerable<string> phoneNumbers, string text)
        {
            // A refused send is dropped, not queued, and this check runs before the text is
            // validated.
            if (!_smsLimiter.IsAllowedToSend())
                return;

            text.ThrowIfNullOrEmpty("text");

            foreach (var phone in phoneNumbers)
            {
                // Each number is tried on its own; a failure queues only that number's copy.
                if (!TrySend(phone, text))
                {
                    SaveSmsForLater(phone, text);
                }
            }
        }

        static bool TrySend(string phone, string text)
        {
            try
            {
                // With SMS disabled, or on the one machine name checked below, success is reported
                // without sending. Nothing is queued, and a resend deletes the queued file.
                if (!SettingsHelper<Settings>.Current.Misc.EnableSMS)
                    return true;

                if (Environment.MachineName.ToUpper() == "O-MEN")
                    return true;


                string res = null;
                string provider = null;

                // ShouldSendUsingInfobip returns false for every number, so each message goes
                // through the Twilio client.
                if (!ShouldSendUsingInfobip(phone))
                {
                    provider = "twilio";

                    string fromNumber = "+15550100000";
                    string accountSid = "YOUR_TWILIO_ACCOUNT_SID";
                    string authToken = "YOUR_TWILIO_AUTH_TOKEN";

                    var client = new TwilioRestClient(accountSid, authToken);

                    var msg = client.SendSmsMessage(fromNumber, phone, text);

                    // The provider's status text is only logged. A returned error object or a
                    // thrown exception leads to false.
                    if (msg.RestException != null)
                        throw new Exception(msg.RestException.Message);
                    res = msg.Status;
                }
                else
                {
                    provider = "infobip";

                    var authCode = "Basic YOUR_INFOBIP_CREDENTIALS";
                    var client = new RestClient(
                        "https://api.infobip.com/sms/1/text/single");

                    var req = new RestRequest { Method = Method.POST };
                    req.AddHeader("accept", "application/json");
                    req.AddHeader("content-type", "application/json");
                    req.AddHeader("authorization", authCode);

                    if (phone.StartsWith("+", StringComparison.Ordinal))
                        phone = phone.Substring(1);

                    var data = RestSharp.SimpleJson.SerializeObject(new { from = "InfoSMS", to = phone, text = text });

                    req.AddParameter("application/json", data, ParameterType.RequestBody);

                    var resp = client.Execute(req);

                    res = resp.StatusDescription;
                }

                Log.Info(String.Format("SMS sent to {0} using {1}. Message: '{2}', Status: '{3}'", phone, provider, text, res));
                return true;
            }
            catch (Exception x)
            {
                Log.Error("Failed sending SMS {0} to {1}".FormatWith(text.Coalesce("null"), phone.Coalesce("null")), x);
                return false;
            }
        }

        static bool ShouldSendUsingInfobip(string phone)
        {
            return false;
        }

        void SaveSmsForLater(string phone, string message)
        {
            // Starts as N/A, so a failure before the path is built still names something in the
            // warning.
            string path = "N/A";
            try
            {
                var now = TimeProvider.UtcNow.ToLocalTime();
                // The file name holds the local time to the second plus the first eight characters
                // of a new Guid, so saves within the same second get different names.
                string fileName = "Sms-{0:yyyyMMdd-HHmmss}-{1}.xml".FormatWith(now, Guid.NewGuid().ToString().Substring(0, 8));
                path = UnsentSmsQueuePath + fileName;

                Log.Info("Saving to '", fileName, "'...");

                XmlHelper<SmsData>.Serialize(
                    new SmsData()
                    {
                        AppVersion = "Rev." + SvnInfo.SvnRevision + (SvnInfo.NotFullyCommitted ? " UNOFFICIAL" : ""),
                        Message = message,
                        Phone = phone,
                        OriginalTime = now
                    },
                    path);

                Log.Info("Mail message for '", phone, "' was saved to '", fileName, "', and will be sent again later.");
            }
            catch (Exception ex)
            {
                // A failed save is only logged, and the message is then lost.
                Log.Warn("Unable to save " + (path ?? "null"), ex);
            }
        }

        // Samo jedan EObtarel app instance u datom trenutku sme raspolagati s názočnim SMS-ovima u queueu.
        // Zato se prilikom resendanja SMS-ova koristi named mutex, jednake citva u svim instancama processa.
        public void ResendQueuedUnsentMessages()
        {
            // Uzmi prvih totalno, da ne dodje do prevelikog lockdowna
            var files = Directory.GetFiles(UnsentSmsQueuePath.TrimEnd('\\'), "*.xml");
            if (files.Count() == 0)
                return;

            // Only the first file listed is processed per call, because n is capped at 1.
            var n = files.Length;
            if (n > 1)
                n = 1;
            Log.Info("Resending SMS from disk cache ({0} messages total, {1} in this batch)".FormatWith(files.Count(), n));

            foreach (string file in files.Take(n))
            {
                // The mutex name is the file name with its dashes removed. The Global prefix makes
                // it visible across sessions on the machine.
                var mutexName = "Global\\Alvedex{0}".FormatWith(Path.GetFileNameWithoutExtension(file).Replace("-", ""));
                using (var mutex = new Mutex(false, mutexName))
                {


                    // Uzmi za malo (100ms) čeka na zaključavanje, nema smisla da se u istoj sekundi više Alvedexa resenda
                    if (!mutex.WaitOne(TimeSpan.FromSeconds(0.1), false))
                    {
                        Log.Info("Another process is holding a lock to " + file);
                        continue;
                    }

                    try
                    {
                    SmsData data = null;
                    try
                    {
                        data = XmlHelper<SmsData>.Deserialize(file);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Error while loading saved SMS message: ", ex);
                        // An unreadable file is kept on disk under another extension and skipped.
                        File.Move(file, file + ".bad");
                        continue;
                    }

                    Log.Info("Sending queued message: " + data + ", from file " + file);
                    
                    // On success the file is deleted. On failure the method returns, leaving the
                    // file for the next tick.
                    if (TrySend(data.Phone, data.Message))
                    {
                        Log.Info("Successfully sent ", file);
                        File.Delete(file);
                    }
                    else
                    {
                        return;
                    }
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Stops the resend timer, which otherwise keeps running for the static instance.
        /// </summary>
        void Dispose(bool managed)
        {
            if (managed)
            {                
                _unsentCheckTimer.Dispose();
            }
        }
	}

    /// <summary>
    /// Record written to and read from each queued XML file. OriginalTime is the local time of the
    /// failed attempt that queued it.
    /// </summary>
    public class SmsData
    {
        public string AppVersion { get; set; }
        public DateTime OriginalTime { get; set; }
        public string Phone { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return "Phone: '{0}', Message: '{1}', Original time: '{2:dd.MM. HH:mm:ss.fff}'".FormatWith(CultureInfo.InvariantCulture, Phone, Message, OriginalTime);
        }
    }
}
