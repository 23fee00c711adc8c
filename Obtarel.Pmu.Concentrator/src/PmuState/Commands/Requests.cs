using System.Collections.Generic;
using Obtarel.Core;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Commands;


namespace Obtarel.Pmu.Concentrator.PmuState.Commands
{
    /// <summary>Handshake request with a PMU.</summary>
    internal class PmuHandshakeRequest : IPortCommand
    {
        private readonly int _pmuId;

        /// <summary>Constructor - new request.</summary>
        /// <param name="pmuId">PMU to handshake with.</param>
        public PmuHandshakeRequest(int pmuId)
        {
            _pmuId = pmuId;
        }

        /// <summary>Cmomand options.</summary>
        public IEnumerable<IPortCommandOption> Options
        {
            get
            {
                // Handshake must be allowed before the device's functions are known, and is not
                // queued behind other commands.
                yield return CommandOptions.CanSendBeforeFunctionalityKnown;
                yield return CommandOptions.NoQueueing;
            }
        }

        /// <summary>Gets data for this command to be sent to the port.</summary>
        /// <param name="port">Port where the command will be sent.</param>
        /// <returns></returns>
        public byte[] GetBytes(IPort port)
        {
            // Id is sent as four uppercase hex digits, e.g. 26 gives "PMU001A"; ids above 0xFFFF
            // produce more digits.
            return "PMU{0:X4}".FormatWith(_pmuId).ToAsciiArray();
        }
    }

    /// <summary>Function flags request.</summary>
    public class FunctionFlagsRequestCommand : AsciiCommand
    {
        protected override string GetCommandTextImpl()
        {
            return "FUNC??";
        }

        /// <summary>Options for this command, it can be sent before functionality is known, or during flash upload.</summary>
        public override IEnumerable<IPortCommandOption> Options
        {
            get
            {
                // Needed before functions are known because this request is how they are learned.
                yield return CommandOptions.CanSendBeforeFunctionalityKnown;
                yield return CommandOptions.CanSendDuringFlashUpload;
            }
        }
    }


    /// <summary>Response to external echo test request.</summary>
    internal class PingResponseCommand : IPortCommand
    {
        /// <summary>Constructor for a new PING message.</summary>
        public PingResponseCommand()
        {
            // Logging happens on construction, so each created instance logs once, whether or not
            // it is sent.
            log4net.LogManager.GetLogger(typeof(PingResponseCommand)).Warn("PING message received, sending response");
        }

        /// <summary>Command options for this command.</summary>
        public IEnumerable<IPortCommandOption> Options
        {
            get
            {
                yield return CommandOptions.CanSendBeforeFunctionalityKnown;
            }
        }

        /// <summary>Composes and returns the ASCII text used to ping the device.</summary>
        /// <param name="port">Port where this command will be sent</param>
        /// <returns>Ascii string.</returns>
        public byte[] GetBytes(IPort port)
        {
            // Falls back to a fixed address when no domain is configured.
            var trackerUrl = SettingsHelper<Settings>.Current.Notifications.TrendLinkDomain ?? "http://www.tracker.example";
            // Reply ends with CRLF and carries the service version.
            return ("Hello from ALVEDEX " + SvnInfo.FullVersion + string.Format(" [{0}]\r\n", trackerUrl)).ToAsciiArray();
        }
    }

    /// <summary>Request to disconnct from PMU.</summary>
    internal class DisconnectRequestCommand : AsciiCommand
    {
        readonly DisconnectRequestReason _reason;

        /// <summary>Reason for the disconnect.</summary>
        public DisconnectRequestReason Reason { get { return _reason; } }

        /// <summary>Constructor - new request.</summary>
        /// <param name="reason">Reason.</param>
        public DisconnectRequestCommand(DisconnectRequestReason reason)
        {
            _reason = reason;
        }

        /// <summary>Command text</summary>
        protected override string GetCommandTextImpl()
        {
            // Reason is sent as two hex digits, e.g. reason 5 gives "DISC05"; values above 255 are
            // truncated by the byte cast.
            return "DISC{0:X2}".FormatWith((byte)_reason);
        }

        /// <summary>Options for this command.</summary>
        public override IEnumerable<IPortCommandOption> Options
        {
            get
            {
                yield return CommandOptions.CanSendBeforeFunctionalityKnown;
            }
        }

    }

    /// <summary>
    /// Requests the device's hello message; allowed before functions are known and during flash
    /// upload.
    /// </summary>
    public class HelloMessageRequestCommand : AsciiCommand
    {
        /// <summary>Command text</summary>
        protected override string GetCommandTextImpl()
        {
            return "HELLO?";
        }

        /// <summary>Options for this command, it can be sent before functionality is known, or during flash upload.</summary>
        public override IEnumerable<IPortCommandOption> Options
        {
            get
            {
                yield return CommandOptions.CanSendBeforeFunctionalityKnown;
                yield return CommandOptions.CanSendDuringFlashUpload;
            }
        }

    }
}
