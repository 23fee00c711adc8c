/*
 * Handles diagnostic traffic for one PMU: it logs profiler statistics, reports traps, and asks for
 * a profiler dump when none has come for a day. Each valid real-time raw packet is a chance to
 * send PROFDUMP, but only if the device supports profile dumps. The ping timer must also exceed 24
 * hours and the request timer 120 seconds. Receiving a profiler dump resets the ping timer, and
 * sending a request resets the request timer. Each trap is logged as an error and, subject to a
 * rate limit, sent by SMS to the admin numbers.
 */
using System;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.Diagnostics.Commands;
using Obtarel.Pmu.Concentrator.Diagnostics.Messages;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.Diagnostics.Consumers
{
    internal class DiagnosticDumper :
        IConsumer<Messages.ProfilerDump>,
        IStoppable,
        IConsumer<IRawPacket>,
        IConsumer<Messages.TrapMsg>
    {
        private readonly PmuLog Log;
        private readonly IPmuContext _ctx;
        private readonly ICommandDispatcher _dispatcher;
        private readonly ElapsedTimer _pingTimer = ElapsedTimer.Create(true);
        private readonly ElapsedTimer _timeSinceLastReq = ElapsedTimer.Create(false);

        public DiagnosticDumper(IPmuContext ctx, ICommandDispatcher dispatcher)
        {
            Log = ctx.CreateLogger(typeof(DiagnosticDumper));
            _ctx = ctx;
            _dispatcher = dispatcher;
        }

        public void ConsumeItem(IRawPacket packet)
        {
            if (!packet.IsValid() || !packet.IsRealTime())
                return;

            if (!_ctx.Capabilities.SupportsProfileDump)
                return;

            if (_pingTimer.SecondsElapsed64 > 24 * 3600 && _timeSinceLastReq.SecondsElapsed64 > 120 )
            {
                // if we haven't got anything for a day, request it (but not more frequently that every 2 minutes that is to long XTL20 queue)
                _dispatcher.SendRequest(new ProfDumpRequestCommand());
                _timeSinceLastReq.Reset();
            }
        }

        public void ConsumeItem(ProfilerDump dump)
        {
            _pingTimer.Reset();

            // A zero count means the profiled section never ran, so min, average and max are not
            // printed.
            if (dump.Count == 0)
            {
                Log.Info(ObjectExt.FormatInvariant("PROF '{0,13}' [us]: never entered", dump.Name));
                return;
            }

            // Fixed field widths, such as 13 for the name and 7 for times, keep successive
            // profiler lines aligned in the log.
            Log.Info(ObjectExt.FormatInvariant("PROF '{0,13}' [us]: min:{1,7:0.0} | avg:{2,7:0.0} "
                   + "| max:{3,7:0.0} | cnt:{4,10:0}", dump.Name, dump.Min, dump.Average, dump.Max, dump.Count));
        }

        public void ConsumeItem(TrapMsg trap)
        {
            // The trap is logged every time, whether or not the limiter below lets an SMS through.
            Log.Error("TRAP:" + trap.Message);

            // every 10 minutes, to not spam SMS if for some reason TRAP repeats in short periods of time
            if (PmuLogLimiter.IsAllowed(_ctx.PmuId, "TrapSms", (ushort)2, 60 * 10)) 
            {
                SmsAlerter.Instance.SendSms(SmsAlerter.AdminSmsNumbers, $"TRAP at PMU#{_ctx.PmuId} at {TimeProvider.UtcNow:HH:mm:ss} PLEASE ADVISE");
            }
        }

        public void Stop()
        {}
    }
}
