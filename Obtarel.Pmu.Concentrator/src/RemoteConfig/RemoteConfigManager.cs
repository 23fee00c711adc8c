/*
 * Console commands, device answers, refusals and packets each arrive through their own
 * ConsumeItem, and the state they share is guarded by _lock. Send starts a round: it builds the
 * CFG commands, sets the pending set to their tokenizer codes and sends them. Each answer or
 * refusal removes its code, and progress is the share of codes removed. Every
 * DeviceConfigTxRxUserCommand, whatever its type, is filled with the current configuration,
 * progress, status and error, which is how the console polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.RemoteConfig.Commands;
using Obtarel.Pmu.Concentrator.RemoteConfig.Messages;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator
{
    /// <summary>
    /// Reads and writes a device's configuration for the console: a read or write command sends one
    /// CFG message per configuration part the device supports, each answer fills the configuration
    /// being read, and the console asks for progress, status and the result with StatusReq. A
    /// measurement configuration the device sends is also handed on, and is asked for once after
    /// connecting where the device supports it.
    /// </summary>
    internal class RemoteConfigManager : IConsumer<DeviceConfigTxRxUserCommand>, IConsumer<DeviceConfigTokens>,
        IConsumer<DeviceConfigError>, IConsumer<IRawPacket>
    {
        private readonly PmuLog Log;
        private readonly IPmuContext _context;
        private readonly ICommandDispatcher _commandDispatcher;
        /// <summary>
        /// Filled by AddConsumer; each parsed measurement configuration is given to all of these.
        /// </summary>
        private readonly List<IConsumer<MeasConfig>> _measConfigConsumers = new List<IConsumer<MeasConfig>>();
        private readonly object _lock = new object();
        /// <summary>
        /// Tokenizer codes still awaited in the current round. Because it is a set, two commands
        /// with the same code count once.
        /// </summary>
        private readonly HashSet<int> _pendingCodes = new HashSet<int>();
        /// <summary>
        /// The configuration that answers are parsed into. Send replaces it with an empty one for a
        /// read and keeps it for a write.
        /// </summary>
        private DeviceConfig _config = DeviceConfig.CreateEmpty();
        private int _requestedCount;
        private string _status = "Idle";
        private bool _isError;
        /// <summary>
        /// Never reset and read outside the lock, so each instance asks for the measurement
        /// configuration after connecting at most once.
        /// </summary>
        private bool _measConfigRequested;

        public RemoteConfigManager(IPmuContext context, ICommandDispatcher commandDispatcher)
        {
            _context = context;
            _commandDispatcher = commandDispatcher;
            Log = new PmuLog(context.PmuId, log4net.LogManager.GetLogger(typeof(RemoteConfigManager)));
        }

        /// <summary>
        /// A consumer of any other item type is accepted but not stored.
        /// </summary>
        public void AddConsumer<T>(IConsumer<T> consumer)
        {
            if (consumer is IConsumer<MeasConfig> measConsumer)
                lock (_lock)
                    _measConfigConsumers.Add(measConsumer);
        }

        public void ConsumeItem(DeviceConfigTxRxUserCommand item)
        {
            switch (item.Type)
            {
                case DeviceCfgCommandType.Read:
                    Send(_context.Capabilities.GetSupportedConfigTypes(), null, "Reading configuration");
                    break;
                case DeviceCfgCommandType.ReadMeasConfig:
                    Send(new[] { typeof(MeasConfig) }, null, "Reading measurement configuration");
                    break;
                case DeviceCfgCommandType.Write:
                    // Only the parts that the given configuration actually holds are written; a
                    // part for which GetPart returns null is skipped.
                    Send(_context.Capabilities.GetSupportedConfigTypes().Where(t => GetPart(item.Config, t) != null), item.Config, "Writing configuration");
                    break;
                case DeviceCfgCommandType.Reset:
                    Log.Warn("Rebooting the device after its configuration was written (" + item.Reason + ")");
                    // A reboot leaves the pending codes and error flag as they were and changes
                    // only the status text.
                    _commandDispatcher.SendRequest(new RebootDeviceConfigCommand());
                    lock (_lock)
                        _status = "Device restarting";
                    break;
            }

            // The reply goes back in the command object itself, so item.Config is replaced by the
            // manager's configuration. With 4 requested and 1 pending, progress is 100 × 3 / 4 =
            // 75; with none requested it is 100.
            lock (_lock)
            {
                item.Config = _config;
                item.Progress = _requestedCount == 0 ? 100 : 100.0 * (_requestedCount - _pendingCodes.Count) / _requestedCount;
                item.Status = _status;
                item.IsError = _isError;
            }
        }

        public void ConsumeItem(DeviceConfigTokens item)
        {
            var tokenizer = TokenizerFactory.GetTokenizerByCode(item.Code);
            if (tokenizer == null)
            {
                Log.Warn("No tokenizer for " + item);
                return;
            }

            MeasConfig measConfig;
            List<IConsumer<MeasConfig>> measConsumers;
            lock (_lock)
            {
                // Parsing goes into the shared configuration under the lock. A failed answer still
                // removes its code below, so progress keeps moving while the error status stays.
                var result = tokenizer.ParseTokens(_config, item.Tokens);
                if (result.Type != Obtarel.Parsing.ParserResultType.Success)
                {
                    Log.Error("Cannot read " + item + ": " + result.Message);
                    _isError = true;
                    _status = "Invalid answer for code " + item.Code;
                }
                _pendingCodes.Remove(item.Code);
                // "Done" is set only when no error occurred in the round. An answer whose code is
                // not pending is still parsed and can also reach this line.
                if (_pendingCodes.Count == 0 && !_isError)
                    _status = "Done";
                measConfig = tokenizer.ResultType == typeof(MeasConfig) ? _config.Meas : null;
                measConsumers = _measConfigConsumers.ToList();
            }

            // The consumers are called outside the lock, from a copy of the list, so their code
            // does not run while holding _lock and AddConsumer cannot change the list being looped
            // over.
            if (measConfig != null)
                measConsumers.ForEach(c => c.ConsumeItem(measConfig));
        }

        public void ConsumeItem(DeviceConfigError item)
        {
            Log.Error("Device refused configuration code " + item.Code + ", error flags 0x" + item.ErrorFlags.ToString("X8"));
            lock (_lock)
            {
                // A refusal counts as answered for progress, but the error and its status remain
                // until the next Send.
                _pendingCodes.Remove(item.Code);
                _isError = true;
                _status = "Device error 0x" + item.ErrorFlags.ToString("X8") + " for code " + item.Code;
            }
        }

        public void ConsumeItem(IRawPacket item)
        {
            // Asks only on a live packet, and only when the device's capabilities include reading
            // the measurement configuration on connect.
            if (_measConfigRequested || !item.IsRealTime() || !_context.Capabilities.SupportsMeasCfgOnConnect)
                return;
            _measConfigRequested = true;
            Send(new[] { typeof(MeasConfig) }, null, "Reading measurement configuration after connecting");
        }

        public void Stop()
        {
        }

        private void Send(IEnumerable<Type> types, DeviceConfig values, string status)
        {
            // The commands are built before the lock is taken; a null from CreateCommands counts
            // as no commands for that type.
            var commands = types.SelectMany(t => DeviceConfigCommand.CreateCommands(t, values, _context.Capabilities)
                                                 ?? Enumerable.Empty<DeviceConfigCommand>()).ToList();
            lock (_lock)
            {
                if (values == null)
                    _config = DeviceConfig.CreateEmpty();
                // Starting a round drops codes still pending from the previous one; a late answer
                // for them is still parsed, but it no longer affects progress.
                _pendingCodes.Clear();
                commands.ForEach(c => _pendingCodes.Add(c.Tokenizer.Code));
                _requestedCount = _pendingCodes.Count;
                _isError = false;
                // With no commands, _requestedCount is 0, so progress reads 100 and this status
                // explains why.
                _status = commands.Count == 0 ? "Device has no remote configuration" : status;
            }
            Log.Info(status + ": " + commands.Count + " messages");
            // Sent only after the pending codes are set and the lock is released, so even a fast
            // answer finds its code already pending.
            commands.ForEach(_commandDispatcher.SendRequest);
        }

        private static object GetPart(DeviceConfig config, Type type)
        {
            // Gives null when there is no configuration or the type has no accessor, and the Write
            // filter treats that part as absent.
            return config == null ? null : TokenizerFactory.GetAccessorByMessageType(type)?.Get(config);
        }
    }
}
