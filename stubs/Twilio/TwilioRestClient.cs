/*
 * Stand-in for Twilio's old REST client (TwilioRestClient.SendSmsMessage): it sends nothing. Each
 * message it is given is recorded as one line (UTC time, account, from, to, body) in the file that
 * the environment variable OBTAREL_SMS_LOG names, else in twilio-sms.log in the temp folder, and
 * is answered with the status "queued" and no RestException (the provider's error object).
 */
using System;
using System.IO;

namespace Twilio
{
    public class TwilioRestClient
    {
        private static readonly object Sync = new object();
        private readonly string _accountSid;

        public TwilioRestClient(string accountSid, string authToken)
        {
            _accountSid = accountSid;
        }

        public SMSMessage SendSmsMessage(string from, string to, string body)
        {
            string path = Environment.GetEnvironmentVariable("OBTAREL_SMS_LOG");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetTempPath(), "twilio-sms.log");
            string line = string.Join("\t", DateTime.UtcNow.ToString("o"), _accountSid, from, to,
                (body ?? "").Replace("\r", " ").Replace("\n", " "));
            lock (Sync)
                File.AppendAllText(path, line + Environment.NewLine);
            return new SMSMessage { From = from, To = to, Body = body, Status = "queued" };
        }
    }

    public class SMSMessage
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Body { get; set; }
        public string Status { get; set; }
        public RestException RestException { get; set; }
    }

    public class RestException
    {
        public string Message { get; set; }
    }
}
