/*
 * SMTP appender that gathers events and sends them as one mail a while after the first one, so a
 * burst of errors gives one mail. Subclasses can rewrite the subject just before sending
 * (OnPreSend) and say which message texts count as errors. Every instance registers itself, so
 * ForceFlush sends what all of them hold and SendCustomMail sends a mail through the first one's
 * SMTP settings.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Threading;
using log4net.Appender;
using log4net.Core;

namespace Obtarel.Log4Net
{
  public class DelayedSendSmtpAppender : SmtpAppender
  {
    private static readonly List<DelayedSendSmtpAppender> Instances = new List<DelayedSendSmtpAppender>();
    private readonly Timer _sendTimer;
    private int _sendPending;

    public DelayedSendSmtpAppender()
    {
      SendDelaySeconds = 60;
      _sendTimer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
      lock (Instances)
        Instances.Add(this);
    }

    /// <summary>
    /// Seconds between the first buffered error and the mail.
    /// </summary>
    public int SendDelaySeconds { get; set; }

    protected override void Append(LoggingEvent loggingEvent)
    {
      base.Append(loggingEvent);
      bool isError = loggingEvent.Level >= Level.Error || ShouldTreatMessageAsError(loggingEvent.RenderedMessage);
      if (isError && Interlocked.Exchange(ref _sendPending, 1) == 0)
        _sendTimer.Change(TimeSpan.FromSeconds(SendDelaySeconds), Timeout.InfiniteTimeSpan);
    }

    protected override void SendBuffer(LoggingEvent[] events)
    {
      Interlocked.Exchange(ref _sendPending, 0);
      if (events == null || events.Length == 0)
        return;
      OnPreSend(events);
      base.SendBuffer(events);
    }

    /// <summary>
    /// Called with the events of a mail just before it is sent.
    /// </summary>
    protected virtual void OnPreSend(LoggingEvent[] events)
    {
    }

    /// <summary>
    /// Whether a message below the error level still makes the buffer be sent.
    /// </summary>
    protected virtual bool ShouldTreatMessageAsError(string message)
    {
      return false;
    }

    /// <summary>
    /// Sends what every instance holds now.
    /// </summary>
    public static void ForceFlush(string reason)
    {
      DelayedSendSmtpAppender[] all;
      lock (Instances)
        all = Instances.ToArray();
      foreach (var appender in all)
        appender.Flush();
    }

    /// <summary>
    /// Sends one mail through the SMTP settings of the first configured instance; without one,
    /// nothing is sent.
    /// </summary>
    public static void SendCustomMail(string message, string subject, string to)
    {
      DelayedSendSmtpAppender appender;
      lock (Instances)
        appender = Instances.Count > 0 ? Instances[0] : null;
      if (appender == null)
        return;

      using (var client = new SmtpClient(appender.SmtpHost, appender.Port))
      {
        client.EnableSsl = appender.EnableSsl;
        if (appender.Authentication == SmtpAuthentication.Basic)
          client.Credentials = new NetworkCredential(appender.Username, appender.Password);
        using (var mail = new MailMessage(appender.From, to, subject, message))
          client.Send(mail);
      }
    }
  }
}
