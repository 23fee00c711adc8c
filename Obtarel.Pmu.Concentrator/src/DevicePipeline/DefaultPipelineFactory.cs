/*
 * Builds one processing pipeline for each incoming PMU connection and completes it once the device
 * identifies itself. Start subscribes to the port provider, and each new port is wrapped in a
 * PortDataProducer, passed to CreateForPort and announced through NewPipelineCreated.
 * CreateForPort sends every received byte to two composite parsers at once through
 * MultipleCompositeParserConsumer: a temporary one that knows only handshake messages and data
 * frames, and a final one that starts out empty. When the temporary parser yields the first hello
 * or frame with a positive PMU id, FinalPipelineConstructor detaches it, loads the final parser
 * with the parsers for the detected device type, wires the per-PMU consumers and user commands to
 * shared data-store objects, and starts the pipeline. A PmuContextProxy created before the device
 * is known is pointed at the real context at that moment, so the watchdogs built earlier see it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.AlarmTable.Consumers;
using Obtarel.Pmu.Concentrator.AlarmTable.Messages;
using Obtarel.Pmu.Concentrator.AlarmTable.Parsers;
using Obtarel.Pmu.Concentrator.C37_118.Consumers;
using Obtarel.Pmu.Concentrator.DelayedAnalysis;
using Obtarel.Pmu.Concentrator.Diagnostics.Consumers;
using Obtarel.Pmu.Concentrator.Diagnostics.Messages;
using Obtarel.Pmu.Concentrator.Diagnostics.Parsers;
using Obtarel.Pmu.Concentrator.Digitals.Consumers;
using Obtarel.Pmu.Concentrator.Digitals.Messages;
using Obtarel.Pmu.Concentrator.Digitals.Parsers;
using Obtarel.Pmu.Concentrator.FlashUpload.Consumers;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;
using Obtarel.Pmu.Concentrator.FlashUpload.Parsers;
using Obtarel.Pmu.Concentrator.FpsManagement;
using Obtarel.Pmu.Concentrator.FpsManagement.Consumers;
using Obtarel.Pmu.Concentrator.GpsLocationTracking;
using Obtarel.Pmu.Concentrator.GpsLocationTracking.Consumers;
using Obtarel.Pmu.Concentrator.GpsLocationTracking.Parsers;
using Obtarel.Pmu.Concentrator.Harmonics;
using Obtarel.Pmu.Concentrator.Harmonics.Consumers;
using Obtarel.Pmu.Concentrator.Harmonics.Parsers;
using Obtarel.Pmu.Concentrator.LocalTriggering.Consumers;
using Obtarel.Pmu.Concentrator.LocalTriggering.Parsers;
using Obtarel.Pmu.Concentrator.Logs.Consumers;
using Obtarel.Pmu.Concentrator.Logs.Messages;
using Obtarel.Pmu.Concentrator.Logs.Parsers;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Concentrator.PacketTracking.Consumers;
using Obtarel.Pmu.Concentrator.PacketTracking.Messages;
using Obtarel.Pmu.Concentrator.PacketTracking.Parsers;
using Obtarel.Pmu.Concentrator.Persistence;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Commands;
using Obtarel.Pmu.Concentrator.PmuState.Consumers;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.PmuState.Parsers;
using Obtarel.Pmu.Concentrator.Remote;
using Obtarel.Pmu.Concentrator.Remote.Consumers;
using Obtarel.Pmu.Concentrator.Remote.Messages;
using Obtarel.Pmu.Concentrator.Remote.Parsers;
using Obtarel.Pmu.Concentrator.RemoteConfig.Messages;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.Concentrator.SdCard.Consumers;
using Obtarel.Pmu.Concentrator.SdCard.Messages;
using Obtarel.Pmu.Concentrator.SdCard.Parsers;
using Obtarel.Pmu.Concentrator.Streaming.Query;
using Obtarel.Pmu.Concentrator.TimeSync.Consumers;
using Obtarel.Pmu.Concentrator.TimeSync.Messages;
using Obtarel.Pmu.Concentrator.TimeSync.Parsers;
using Obtarel.Pmu.Concentrator.UserRequests;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Concentrator.Watchdog.Commands;
using Obtarel.Pmu.Concentrator.Waveforms.Consumers;
using Obtarel.Pmu.Concentrator.Waveforms.Messages;
using Obtarel.Pmu.DiskData;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Parsing;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using PeekMsg = Obtarel.Pmu.Concentrator.Diagnostics.Messages.PeekMsg;
using HelloMessageParser = Obtarel.Pmu.Concentrator.PmuState.Parsers.HelloMessageParser;
using HarmListResponse = Obtarel.Pmu.Concentrator.Harmonics.Messages.HarmListResponse;
using PeekParser = Obtarel.Pmu.Concentrator.Diagnostics.Parsers.PeekParser;
using TrapMsg = Obtarel.Pmu.Concentrator.Diagnostics.Messages.TrapMsg;
using TrapParser = Obtarel.Pmu.Concentrator.Diagnostics.Parsers.TrapParser;
using ProfilerDump = Obtarel.Pmu.Concentrator.Diagnostics.Messages.ProfilerDump;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    /// <summary>
    /// Owns the port provider and the services every pipeline needs, and turns each new port into a
    /// two-stage pipeline. Disposing it stops and disposes the port provider.
    /// </summary>
    public class DefaultPipelineFactory : IPipelineFactory, IDisposable
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DefaultPipelineFactory));

        #region Private helper classes

        /// <summary>
        /// Tracks one connection whose device has not yet been identified, so repeated warnings can
        /// report how long it has been silent and how many bytes it has sent.
        /// </summary>
        private class TransientConnection
        {
            /// <summary>
            /// Set once at construction and used as the start point for the 30-second grace period
            /// in TemporaryParser_BytesReceived.
            /// </summary>
            public readonly DateTime TimeCreated;
            public readonly string PortInfo;
            /// <summary>
            /// Running total of bytes seen by the temporary parser. It is only updated while the
            /// temporary parser still receives bytes.
            /// </summary>
            public long TotalBytesReceived;
            /// <summary>
            /// Null until the first warning. After that it limits warnings to one every 10 seconds.
            /// </summary>
            public DateTime? LastWarningTime;

            public TransientConnection(string port)
            {
                // A null port description becomes "unknown port", so log lines always have text.
                PortInfo = port ?? "unknown port";
                TimeCreated = TimeProvider.UtcNow;
                TotalBytesReceived = 0;
                LastWarningTime = null;
            }
        }

        /// <summary>
        /// Fans each incoming buffer out to several composite parsers and re-raises their events as
        /// its own, so the pipeline sees a single parser. The consumer list is replaced as a whole
        /// and never edited in place, so ConsumeItem can loop over it without taking the lock.
        /// </summary>
        private class MultipleCompositeParserConsumer : ICompositeParserConsumer, IConsumer<byte[]>
        {
            private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(MultipleCompositeParserConsumer));

            /// <summary>
            /// Copy-on-write list. Writers build a new list under _lock and swap the reference, so
            /// a loop already running in ConsumeItem keeps enumerating the list it started with.
            /// </summary>
            private IList<ICompositeParserConsumer> _consumers;
            /// <summary>
            /// Once set by Stop, AddParser refuses new consumers.
            /// </summary>
            private volatile bool _stopped;
            private readonly object _lock = new object();

            public MultipleCompositeParserConsumer(params ICompositeParserConsumer[] consumers)
            {
                // Copies the params array, so later changes to the caller's array do not affect
                // the list.
                _consumers = new List<ICompositeParserConsumer>(consumers);
                foreach (ICompositeParserConsumer c in _consumers)
                {
                    AttachHandlers(c);
                }
            }

            /// <summary>
            /// Adds a consumer by publishing a new list that holds it. If Stop has already run, the
            /// consumer is not added to the list and a warning is logged.
            /// </summary>
            public void AddParser(ICompositeParserConsumer consumer)
            {
                AttachHandlers(consumer);
                lock (_lock)
                {
                    if (_stopped)
                    {
                        Log.Warn($"Tried to add a consumer {consumer} after this instance was stopped");
                        return;
                    }
                    // Builds a new list and does not call Add on _consumers, because a ConsumeItem
                    // loop may be running over the current list on another thread.
                    List<ICompositeParserConsumer> newList = new List<ICompositeParserConsumer>(_consumers);
                    newList.Add(consumer);
                    _consumers = newList;
                }
            }

            /// <summary>
            /// Removes every entry equal to the consumer by building a filtered copy. Its event
            /// handlers are detached after the lock is released, so events it raises until then are
            /// still forwarded.
            /// </summary>
            public void RemoveParser(ICompositeParserConsumer consumer)
            {
                lock (_lock)
                {
                    // Equals is used, so all entries equal to the consumer are dropped. If none
                    // match, the list is simply replaced by an identical copy.
                    List<ICompositeParserConsumer> newList =
                            new List<ICompositeParserConsumer>(_consumers.Where(c => !c.Equals(consumer)));
                    _consumers = newList;
                }

                DetachHandlers(consumer);
            }

            /// <summary>
            /// Subscribes to all five events of a child so they can be re-raised by this aggregate.
            /// DetachHandlers must remove the same five handlers.
            /// </summary>
            private void AttachHandlers(ICompositeParserConsumer c)
            {
                c.Stopping += c_Stopping;
                c.FailedParsing += c_FailedParsing;
                c.SuccessfullyParsed += c_SuccessfullyParsed;
                c.SuccessfullyConsumed += c_SuccessfullyConsumed;
                c.SingleParserResult += c_SingleParserResult;
            }

            private void DetachHandlers(ICompositeParserConsumer c)
            {
                c.Stopping -= c_Stopping;
                c.FailedParsing -= c_FailedParsing;
                c.SuccessfullyParsed -= c_SuccessfullyParsed;
                c.SuccessfullyConsumed -= c_SuccessfullyConsumed;
                c.SingleParserResult -= c_SingleParserResult;
            }

            /// <summary>
            /// Each c_ handler forwards a child's event unchanged. The null-conditional Invoke
            /// makes it a no-op when nobody has subscribed to the aggregate.
            /// </summary>
            private void c_SuccessfullyConsumed(ParsedItem obj)
            {
                SuccessfullyConsumed?.Invoke(obj);
            }

            private void c_SingleParserResult(IIndexable<byte> buffer, IParserConsumer parser, IParserResult result)
            {
                SingleParserResult?.Invoke(buffer, parser, result);
            }

            private void c_SuccessfullyParsed(IIndexable<byte> buffer, IParserConsumer parser, IParserResult result)
            {
                SuccessfullyParsed?.Invoke(buffer, parser, result);
            }

            private void c_FailedParsing(IParserResult result, IIndexable<byte> buffer)
            {
                FailedParsing?.Invoke(result, buffer);
            }

            private void c_Stopping(IIndexable<byte> buffer)
            {
                Stopping?.Invoke(buffer);
            }

            public event Action<IIndexable<byte>> Stopping;
            public event Action<IParserResult, IIndexable<byte>> FailedParsing;
            public event Action<IIndexable<byte>, IParserConsumer, IParserResult> SingleParserResult;
            public event Action<IIndexable<byte>, IParserConsumer, IParserResult> SuccessfullyParsed;
            public event Action<ParsedItem> SuccessfullyConsumed;

            /// <summary>
            /// Sends the same buffer to every consumer in list order. It reads the list without the
            /// lock and relies on the copy-on-write swaps above.
            /// </summary>
            public void ConsumeItem(IIndexable<byte> item)
            {
                foreach (ICompositeParserConsumer c in _consumers)
                {
                    c.ConsumeItem(item);
                }
            }

            /// <summary>
            /// Overload for raw byte arrays, which CreateForPort uses: the port's work dispatcher
            /// pushes byte[] chunks into this object.
            /// </summary>
            public void ConsumeItem(byte[] item)
            {
                foreach (ICompositeParserConsumer c in _consumers)
                {
                    c.ConsumeItem(item);
                }
            }

            /// <summary>
            /// Marks the aggregate stopped and stops each current child while holding the lock, so
            /// no AddParser or RemoveParser can swap the list halfway through.
            /// </summary>
            public void Stop()
            {
                lock (_lock)
                {
                    _stopped = true;
                    foreach (ICompositeParserConsumer c in _consumers)
                    {
                        c.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Empty result type for the placeholder parsers below. Parsers of this type can be removed
        /// as a group with RemoveParsers&lt;Dummy&gt;.
        /// </summary>
        private class Dummy
        {
            public Dummy() { }
        }

        /// <summary>
        /// Placeholder parser for the final parser before the device is known. It answers
        /// NotEnoughData for every buffer, so nothing is produced from it until it is removed.
        /// </summary>
        private class NotEnoughDataParser : IParser<Dummy>
        {
            public IParserResult<Dummy> Parse(IIndexable<byte> source)
            {
                return ParserResult<Dummy>.NotEnoughData;
            }
        }

        /// <summary>
        /// Accepts any buffer whole: the result reports the full source length as consumed, so
        /// input is taken as one Dummy item and never left waiting for more data.
        /// </summary>
        private class AnyDataParser : IParser<Dummy>
        {
            public IParserResult<Dummy> Parse(IIndexable<byte> source)
            {
                return new ParserResult<Dummy>(new Dummy(), source.Length);
            }
        }

        /// <summary>
        /// Consumes the first identifying messages from the temporary parser and, on the first
        /// valid PMU id, turns the placeholder pipeline into the full per-device pipeline. After
        /// Stop it ignores further input.
        /// </summary>
        private class FinalPipelineConstructor : IConsumer<IRawPacket>, IStoppable, IConsumer<IPmuStateInfo>
        {
            /// <summary>
            /// Replaced with a PMU-specific log on each finalization, so later log lines carry the
            /// PMU id.
            /// </summary>
            private Entities.PmuLog Log;
            private readonly DefaultPipelineFactory _parent;
            private readonly Pipeline _pipeline;
            /// <summary>
            /// The handshake-only parser. It is detached and drained when the pipeline is
            /// finalized.
            /// </summary>
            private readonly CompositeParserConsumer _tempParser;
            /// <summary>
            /// The parser that held the NotEnoughDataParser placeholder. It receives the
            /// device-specific parsers on finalization.
            /// </summary>
            private readonly ICompositeParserConsumer _finalParser;
            /// <summary>
            /// Shared with the command dispatcher and receive watchdog built in CreateForPort; its
            /// ActualInstance is set during finalization.
            /// </summary>
            private readonly PmuContextProxy _pmuContextProxy;

            /// <summary>
            /// Volatile because Stop and the consumer callbacks can run on different threads.
            /// </summary>
            private volatile bool _finished;

            public FinalPipelineConstructor(DefaultPipelineFactory parent, Pipeline pipeline, CompositeParserConsumer tempParser,
                ICompositeParserConsumer finalParser, PmuContextProxy pmuCtxProxy)
            {
                _parent = parent;
                _pipeline = pipeline;
                _tempParser = tempParser;
                _finalParser = finalParser;
                _pmuContextProxy = pmuCtxProxy;
            }

            /// <summary>
            /// A data frame also counts as identification. A frame without a phasor setup is
            /// treated as PmuProperties.NoType, which selects the generic parser set.
            /// </summary>
            public void ConsumeItem(IRawPacket item)
            {
                PmuProperties dType = item.PhasorSetup?.DeviceType ?? PmuProperties.NoType;
                OnValidPmuReceived(dType, item.PmuId, "data packet");
            }

            /// <summary>
            /// When both CommState and ObtarelLinkInfo are present, only CommState is used. A
            /// message with neither does nothing.
            /// </summary>
            public void ConsumeItem(IPmuStateInfo item)
            {
                // A hello with CommState comes from a PMU. One with ObtarelLinkInfo comes from a
                // modem. The text built here only feeds the log line, while pmuProps drives the
                // parser selection.
                if (item.CommState != null)
                {
                    // The label defaults to the legacy text when Functions is null. Remote is
                    // checked first, so a device that reports both Remote and DroppedPacketDomain
                    // is labelled as RX.
                    string helloType = "Legacy PMU 'HELLO'";
                    if (item.Functions != null)
                    {
                        if (item.Functions.ActiveFunctions.IsFlagSet(DeviceFunctions.Remote))
                        {
                            helloType = "RX PMU 'hello'";
                        }
                        else if (item.Functions.ActiveFunctions.IsFlagSet(DeviceFunctions.DroppedPacketDomain))
                        {
                            helloType = "R2/R1F PMU 'hello'";
                        }
                    }
                    OnValidPmuReceived(item.CommState.PmuProperties, item.CommState.PmuId, helloType + " msg");
                }
                else if (item.ObtarelLinkInfo != null)
                {
                    // Modem hellos always map to ObtarelLinkPmu | Miomir, whatever the modem's
                    // functions. Only the log label depends on the ObtarelLink function flag.
                    PmuProperties dType = PmuProperties.ObtarelLinkPmu | PmuProperties.Miomir;
                    string type = item.ObtarelLinkInfo.Functions.IsFlagSet(ModemFunctions.ObtarelLink) ? "STERLINK" : "PMU-RP";
                    OnValidPmuReceived(dType, item.ObtarelLinkInfo.PmuId, type + " modem 'hello' msg");
                }
            }

            /// <summary>
            /// Only sets the flag. Pipelines already built are not affected, but OnValidPmuReceived
            /// returns early from then on.
            /// </summary>
            public void Stop()
            {
                _finished = true;
            }

            /// <summary>
            /// Finalizes the pipeline once for a device. The steps run in order: the temp parser is
            /// detached, shared state is fetched, the final parser is configured for the device
            /// type, consumers are wired, and the pipeline is started.
            /// </summary>
            private void OnValidPmuReceived(PmuProperties pmuProps, int id, string whatData)
            {
                // Ignores non-positive ids, calls made after Stop, and repeat identification with
                // the id already assigned to the pipeline. For example, a later hello from PMU#12
                // on a pipeline already set to 12 returns here.
                if (id <= 0 || _finished || _pipeline.PmuId == id)
                {
                    return;
                }
                // Replaces the field, which is null until this point, so the field must not be
                // used before the first valid id arrives.
                Log = new Entities.PmuLog(id, nameof(FinalPipelineConstructor));

                string connStr = _pipeline.GetWorker<IPortDataProducer>()?.DataSource?.ToString();
                Log.Info($"First valid pmu data received ({whatData}): PMU#{id} ({pmuProps}) is connected to " +
                         $"{connStr}, finalizing pipeline {_pipeline}");

                // OnBeforePipelineInit is called while the pipeline still has its previous PmuId;
                // the new id is assigned right after it.
                _pipeline.OnBeforePipelineInit(id);

                _pipeline.PmuId = id;

                // Both checks only log an error for a given id when MagicConstants.Hardkodirano
                // returns true for the key. They change no state.
                if (MagicConstants.Hardkodirano("HOPS") && id == 35)
                {
                    Log.Error("PMU#35 spojen: u kodu postoje hardkodirane cirkusarije za KlijentA!");
                }

                if (MagicConstants.Hardkodirano("INA") && id == 29)
                {
                    Log.Error("PMU#29 spojen: u kodu postoje hardkodirane cirkusarije za KlijentB!");
                }

                // Detaching the temp parser from the fan-out first means it receives no further
                // bytes. The parsers are then swapped so it accepts anything left over before it
                // is stopped.
                _pipeline.GetWorker<MultipleCompositeParserConsumer>().RemoveParser(_tempParser);
                _tempParser.RemoveAllParsers();
                _tempParser.AddParser(new AnyDataParser()); // consume junk data
                _tempParser.StopInternal(false);

                // Each GetOrCreateInstance call returns the pipeline's data-store object of that
                // type, creating it if needed, so these shared state objects are the ones other
                // parts of the pipeline use.
                IDataStoreInternal dataStore = _pipeline.GetDataStoreInternal();

                IPmuContextInternal pmuContext = dataStore.GetOrCreateInstance<IPmuContextInternal>();
                IScreenStateInternal screenContext = dataStore.GetOrCreateInstance<IScreenStateInternal>();
                IGpsStateInternal gpsState = dataStore.GetOrCreateInstance<IGpsStateInternal>();
                IBatteryStatusInternal batteryState = dataStore.GetOrCreateInstance<IBatteryStatusInternal>();
                ISdCardStatusInternal sdcState = dataStore.GetOrCreateInstance<ISdCardStatusInternal>();
                IBusyErrorStatusInternal berrState = dataStore.GetOrCreateInstance<IBusyErrorStatusInternal>();
                ISdMemoryStatusInternal sdMemory = dataStore.GetOrCreateInstance<ISdMemoryStatusInternal>();
                IMissingRangesInternal missingRanges = dataStore.GetOrCreateInstance<IMissingRangesInternal>();
                IPacketInfoMapInternal packetInfoMap = dataStore.GetOrCreateInstance<IPacketInfoMapInternal>();
                ICurrentSpeedStateInternal currentSpeed = dataStore.GetOrCreateInstance<ICurrentSpeedStateInternal>();
                IUserCommandDispatcherInternal userCommands = dataStore.GetOrCreateInstance<IUserCommandDispatcherInternal>();
                // Both wrappers get their ActualInstance set once wiring is done, and
                // Pipeline_Cleanup clears it when the pipeline stops.
                ParserConsumerEventWrapper pConsumerEventProxy = dataStore.GetOrCreateInstance<ParserConsumerEventWrapper>();
                CommandSentNotifierWrapper cmdNotifierProxy = dataStore.GetOrCreateInstance<CommandSentNotifierWrapper>();
                INetworkStateInternal networkState = dataStore.GetOrCreateInstance<INetworkStateInternal>();
                IPmuStatisticsInternal pmuStats = dataStore.GetOrCreateInstance<IPmuStatisticsInternal>();
                ICommStatusInternal commStatus = dataStore.GetOrCreateInstance<ICommStatusInternal>();
                IMissingHarmonicsLegacyListInternal missingHarmonicsLegacy = dataStore.GetOrCreateInstance<IMissingHarmonicsLegacyListInternal>();
                IDetailedPacketTrackerState detailedPackTrackState = dataStore.GetOrCreateInstance<IDetailedPacketTrackerState>();
                IWaveformDownloaderState waveformState = dataStore.GetOrCreateInstance<IWaveformDownloaderState>();
                IDigitalIOStateInternal digitalIOState = dataStore.GetOrCreateInstance<IDigitalIOStateInternal>();
                AlvedexToC37118Transmitter frameTransmitter = dataStore.GetOrCreateInstance<AlvedexToC37118Transmitter>();

                // From here the command dispatcher and receive watchdog created in CreateForPort,
                // which hold the proxy, work against the real PMU context.
                _pmuContextProxy.ActualInstance = pmuContext;

                // consumers
                FpsManager fpsManager = new FpsManager(pmuContext.PmuId, pmuContext.GridFrequency);
                // The WatchdogCommandDispatcher passed to the Pipeline in CreateForPort. All
                // consumer commands below go through it.
                WatchdogCommandDispatcher commandDispatcher = _pipeline.GetWorker<WatchdogCommandDispatcher>();

                ICachedMeasurementGroupRepo cachedMeasGrpRepo = _parent.RepoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
                ResponseCommandDispatcher responseDispatcher = new ResponseCommandDispatcher(pmuContext, _pipeline);

                // The final parser was created as a CompositeParserConsumer in CreateForPort, so
                // this cast does not yield null there. RemoveParsers<Dummy> then drops the
                // NotEnoughDataParser placeholder.
                CompositeParserConsumer cParser = _finalParser as CompositeParserConsumer;
                cParser.RemoveParsers<Dummy>();

                // Exact equality for R2: a value with ObtarelPmuR2 plus another flag does not take
                // this branch. Modems take it through the ObtarelLinkPmu flag test.
                if (pmuProps == PmuProperties.ObtarelPmuR2 || pmuProps.IsFlagSet(PmuProperties.ObtarelLinkPmu))
                {
                    // R2 devices and modems use different wrapper cookies. The inner parse hands
                    // the whole unwrapped buffer on as its result.
                    byte[] wrapperCookie = pmuProps == PmuProperties.ObtarelPmuR2
                        ? HelloV2MessageParser.ObtarelPmuR2WrapperCookie
                        : HelloObtarelLinkMessageParser.ObtarelLinkWrapperCookie;

                    // data messages come wrapped in R2/sterlink outer wrapper
                    // primarily this is to unwrap them and to send them to final parser
                    // but also this allows us to parse the hello-response HELP message
                    cParser.AddParser(new BinaryParserWrapper<IIndexable<byte>>(
                        b => ParserResult.Success(b, b.Length),
                        wrapperCookie, 16384, null));

                    // Inner parser that receives each unwrapped payload. Device parsers added
                    // after the reassignment at the end of this block go here, not into the outer
                    // wrapper parser.
                    CompositeParserConsumer consumer = new CompositeParserConsumer
                    {
                        OneMessagePerConsumedInput = true // any 'bs' would fuck up the dispatching
                    };
                    {
                        // Keeps the outer wrapper parser under a local name, because cParser is
                        // reassigned to the inner consumer below.
                        CompositeParserConsumer oldFinalParser = cParser;

                        // Debug logging is decided once, here. Changing the log level later does
                        // not add or remove these handlers for this pipeline.
                        if (Log.IsDebugEnabled)
                        {
                            void OnWrappedMessage(IIndexable<byte> b)
                            {
                                Log.Debug("Wrapped message: ", b.Length, "B");
                            }
                            void OnWrapperStopped()
                            {
                                Log.Debug("Wrapper parser stopped");
                            }
                            void OnWrapperParsed(IIndexable<byte> buff, IParserConsumer p, IParserResult res)
                            {
                                Log.Debug("Wrapper parsed ", buff.Length, "B total: ", res.Type, "/", res.Message);
                            }

                            // Logs every unwrapped payload's length and the wrapper parser's stop.
                            // It is removed and stopped together with the inner consumer.
                            DelegateConsumer<IIndexable<byte>> dbgConsumer = DelegateConsumer.From<IIndexable<byte>>(OnWrappedMessage, OnWrapperStopped);

                            oldFinalParser.AddConsumer(dbgConsumer);
                            oldFinalParser.AddConsumer<IIndexable<byte>>(consumer);
                            Action<IIndexable<byte>, IParserConsumer, IParserResult> wrapperParseHandler = OnWrapperParsed;
                            Action<IIndexable<byte>> stopHandler = null;
                            // Declared as null first so the lambda can unsubscribe itself. When
                            // the outer parser stops, it removes its own handlers and consumers
                            // and stops the inner parser, so the inner parser is stopped only
                            // after the outer one.
                            stopHandler = _ => {
                                oldFinalParser.Stopping -= stopHandler;
                                oldFinalParser.SingleParserResult -= wrapperParseHandler;
                                oldFinalParser.RemoveConsumer<IIndexable<byte>>(consumer);
                                oldFinalParser.RemoveConsumer(dbgConsumer);
                                consumer.Stop();
                                dbgConsumer.Stop();
                            };
                            oldFinalParser.Stopping += stopHandler;
                            oldFinalParser.SingleParserResult += wrapperParseHandler;
                        }
                        else
                        {
                            oldFinalParser.AddConsumer<IIndexable<byte>>(consumer);
                            Action<IIndexable<byte>> stopHandler = null;
                            // Same self-removing stop handler as the debug branch, without the
                            // logging consumer.
                            stopHandler = _ => {
                                oldFinalParser.Stopping -= stopHandler;
                                oldFinalParser.RemoveConsumer<IIndexable<byte>>(consumer);
                                consumer.Stop();
                            };
                            oldFinalParser.Stopping += stopHandler;
                        }

                        // Watches the outer wrapper parser. The alerter created further down
                        // watches the inner parser that holds the device parsers.
                        new ParserErrorAlerter(id, oldFinalParser);
                    }
                    // From here cParser is the inner consumer, so every parser, consumer, alerter
                    // and proxy below is attached to unwrapped data.
                    cParser = consumer;

                    // Records the detected type on the shared context. For a device type not
                    // matched by any branch here, pmuContext.Properties is left as it was.
                    if (pmuProps == PmuProperties.ObtarelPmuR2)
                    {
                        pmuContext.Properties = PmuProperties.ObtarelPmuR2;
                    }
                    else if (pmuProps.IsFlagSet(PmuProperties.ObtarelLinkPmu))
                    {
                        pmuContext.Properties = PmuProperties.ObtarelLinkPmu | PmuProperties.Miomir;
                    }
                }
                else if (pmuProps == PmuProperties.NoType)
                {
                    pmuContext.Properties = PmuProperties.NoType;
                }

                #region Consumers

                // Builds every per-PMU service from the shared state objects above. Several
                // trackers each take their own MissingRanges source, so ranges can be told apart
                // by the tracker that created them.
                PmuContextManager pmuContextMgr = new PmuContextManager(pmuContext, commandDispatcher);
                PmuContextManagerHelper pmuHelper = new PmuContextManagerHelper(_parent.RepoFactory, pmuContext);

                AlarmNotifier alertMgr = new AlarmNotifier(_parent.RepoFactory);
                SdMemoryTracker sdMemTracker = new SdMemoryTracker(pmuContext, commandDispatcher, sdMemory);
                UserFlashRequestTracker userFlashRangeTracker = new UserFlashRequestTracker(id, sdMemory, missingRanges.GetSource(MissingRangesSourceType.GuiRequest));
                DroppedPacketTracker droppedPacketTracker = new DroppedPacketTracker(id, sdMemory, missingRanges.GetSource(MissingRangesSourceType.DroppedPacketTracker),
                        currentSpeed);
                LowResPacketTracker lowResPacketTracker = new LowResPacketTracker(id, sdMemory,
                        missingRanges.GetSource(MissingRangesSourceType.LowResPacketTracker), packetInfoMap, currentSpeed,
                        networkState);
                DetailedExportPacketTracker eventDetailsFlashRangeTracker = new DetailedExportPacketTracker(id, sdMemory,
                        missingRanges.GetSource(MissingRangesSourceType.DetailedExportPacketTracker), _parent.ExportRequestManager, detailedPackTrackState);
                MeasurementSetupManager measSetupManager = new MeasurementSetupManager(pmuContext, _parent.RepoFactory, userCommands);
                EventDetailsFullRequestPacketTracker epDetailsReqPackTracker = new EventDetailsFullRequestPacketTracker(id, sdMemory,
                        missingRanges.GetSource(MissingRangesSourceType.EventDetailsFullRequestPacketTracker));
                WaveformDownloader waveformDownloader = new WaveformDownloader(pmuContext, _parent.RepoFactory,
                        commandDispatcher, waveformState);
                PacketFlagsAlerter packetAlerter = new PacketFlagsAlerter(pmuContext, _parent.RepoFactory, sdMemory,
                        missingRanges.GetSource(MissingRangesSourceType.PacketFlagsAlerter), currentSpeed,
                                packetInfoMap, waveformDownloader);
                // Merges the missing ranges of all six trackers into one provider, which
                // PacketMonitor and MeasurementGroupManager use.
                CompositeMissingRangesProvider missingRangesProvider = new CompositeMissingRangesProvider(
                        new IMissingRangesTracker[] {
                    lowResPacketTracker,
                    droppedPacketTracker,
                    eventDetailsFlashRangeTracker,
                    userFlashRangeTracker,
                    epDetailsReqPackTracker,
                    packetAlerter.MissingRanges // for 'warning' ranges created by comparing event details flash with standard flash trackers
                }
                );
                CurrentSpeedManager currentSpeedManager = new CurrentSpeedManager(pmuContext.PmuId, fpsManager, currentSpeed, _parent.RepoFactory);
                NetworkStateAssessor networkMonitor = new NetworkStateAssessor(pmuContext, networkState, packetInfoMap, sdMemory, droppedPacketTracker);
                DynamicRequestSizeLimiter requestSizeLimiter = new DynamicRequestSizeLimiter(networkState, droppedPacketTracker);
                PacketMonitor packetMonitor = new PacketMonitor(pmuContext, commandDispatcher, fpsManager, currentSpeed, _parent.RepoFactory,
                        missingRangesProvider, requestSizeLimiter, _parent.Settings);
                PacketMapManager packetMap = new PacketMapManager(packetInfoMap, packetMonitor);
                FlashUploadManager flashUploadManager = new FlashUploadManager(pmuContext, commandDispatcher);
                GpsLocationTracker gpsMgr = new GpsLocationTracker(pmuContext, gpsState, commandDispatcher);
                SdInfoAlerter sdAlerter = new SdInfoAlerter(sdcState, pmuContext, commandDispatcher);
                BatteryStatusTracker batteryTracker = new BatteryStatusTracker(pmuContext, _parent.RepoFactory, batteryState, alertMgr);
                BusyErrorAlerter pmuBerrState = new BusyErrorAlerter(berrState, pmuContext);
                LogEntryAlerter logEntryAlerter = new LogEntryAlerter(pmuContext, berrState);
                PacketTimestampManager packetTimestampManager = new PacketTimestampManager(pmuContext.PmuId);
                // Both are tied to the current cParser, which for wrapped devices is the inner
                // consumer.
                ParserErrorAlerter parserErrorAlerter = new ParserErrorAlerter(pmuContext.PmuId, cParser);
                CrcErrorWatchdog crcWatchdog = new CrcErrorWatchdog(pmuContext.PmuId, cParser, commandDispatcher);
                PmuStatusMonitor pmuStatsMonitor = new PmuStatusMonitor(pmuContext, pmuStats, commStatus, packetMonitor,
                        _parent.ExportRequestManager, waveformDownloader, commandDispatcher);
                RemoteDeviceManager remoteDeviceManager = new RemoteDeviceManager(pmuContext, screenContext,
                        commandDispatcher);
                HarmonicListCompositeDownloader harmonicDownloader = new HarmonicListCompositeDownloader(pmuContext,
                        commandDispatcher, _parent.RepoFactory, dataStore);
                MeasurementPacketCreator mPacketCreator = new MeasurementPacketCreator();
                MeasurementGroupManager mGrpMgr = new MeasurementGroupManager(pmuContext, cParser, packetMonitor, droppedPacketTracker,
                    sdMemTracker, packetMap, missingRangesProvider, commandDispatcher, _parent.RepoFactory,
                    userCommands, harmonicDownloader, _parent.Settings);
                LocalTriggeringTracker localTriggerTracker = new LocalTriggeringTracker(pmuContext, _parent.RepoFactory, commandDispatcher);
                DigitalIOStateManager digitalIOManager = new DigitalIOStateManager(pmuContext, commandDispatcher, responseDispatcher, digitalIOState);

                RemoteConfigManager remoteConfigManager = new RemoteConfigManager(pmuContext, commandDispatcher);

                AlarmTableManager alarmManager = new AlarmTableManager(pmuContext, _parent.RepoFactory, commandDispatcher, _pipeline);

                DiagnosticDumper diagDumper = new DiagnosticDumper(pmuContext, commandDispatcher);
                CalibDumpPersister calibDumper = new CalibDumpPersister(pmuContext, commandDispatcher);

                TimeSyncManager timeSyncer = new TimeSyncManager(pmuContext, commandDispatcher);

                // Wraps the persister's SaveOrUpdate as a consumer. It gets packets from
                // mPacketCreator through the ImmediateWorkDispatcher added to the stoppable
                // workers.
                DelegateConsumer<MeasurementPacket> _storeData = DelegateConsumer.From<MeasurementPacket>(_parent.AsyncDataPersister.SaveOrUpdate);
                #endregion

                #region CaS
                // The PacketProcessor is registered below as an IRawPacket consumer and forwards
                // each packet to the long list of consumers in the EaP region.
                PacketProcessor cs = new PacketProcessor(pmuContext.PmuId, _parent.RepoFactory);
                #endregion

                // Reads ProgramFw on every call, so versioned parsers follow later firmware
                // changes. HelloMessageParserComposite, by contrast, receives the value current at
                // this moment.
                Func<int> pmuProgramVersion = () => pmuContext.FwVersion.ProgramFw;
                cParser.IgnoreConsumersForMissingParsers = true; // allow parsers without consumers (for junk data)

                // The R2 set. A plain R2 device gets only these parsers, because the next two
                // conditions are false for exactly ObtarelPmuR2.
                if (pmuProps == PmuProperties.ObtarelPmuR2)
                {
                    cParser.AddParser(new HelloV2MessageParser());
                    cParser.AddParser(new LogEntryV2Parser());
                    cParser.AddParser(new FlashCompositeResponseParser());
                    cParser.AddParser(new DataFrameR2Parser());
                    cParser.AddParser(new DataFrameLostParser(pmuContext));
                    cParser.AddParser(new DeviceConfigErrorParser());
                    cParser.AddParser(new DeviceConfigSerializer());
                    cParser.AddParser(new AtCommandParser(pmuContext));
                    cParser.AddParser(new LocalTriggerTableParser());
                    cParser.AddParser(new GpsInfoParser());
                    cParser.AddParser(new SdInfoParserWithCardCapacity());
                    cParser.AddParser(new ProfilerDumpParser());
                    cParser.AddParser(new TimeSyncResponseParser());
                    cParser.AddParser(new LocalTriggerTableV1Parser());
                    cParser.AddParser(new LocalTriggerTableParser());
                    cParser.AddParser(new PeekParser());
                    cParser.AddParser(new CalibDumpParser());
                    cParser.AddParser(new TrapParser());
                }
                // Modems get these four parsers and also the whole generic set below, because the
                // condition that follows is true for them too.
                if (pmuProps.IsFlagSet(PmuProperties.ObtarelLinkPmu))
                {
                    cParser.AddParser(new HelloObtarelLinkMessageParser());
                    cParser.AddParser(new LogEntryV2Parser());
                    cParser.AddParser(new PeekParser());
                    cParser.AddParser(new TrapParser());
                }

                // True for every device type except exactly ObtarelPmuR2. This covers modems as
                // well as legacy and NoType devices.
                if (pmuProps != PmuProperties.ObtarelPmuR2 || pmuProps.IsFlagSet(PmuProperties.ObtarelLinkPmu))
                {
                    // Frame options built from the context. For modems the device type is forced,
                    // so frames parse with the modem's type instead of whatever their header says.
                    FrameParserOptions frameOptions = new FrameParserOptions(pmuContext);
                    if (pmuProps.IsFlagSet(PmuProperties.ObtarelLinkPmu))
                    {
                        frameOptions.DeviceTypeOverride = pmuProps;
                    }
                    cParser.AddParser(new DataFrameV4CollectionParser(frameOptions));
                    cParser.AddParser(new DataFrameV3CollectionParser(frameOptions));
                    // The factory receives the firmware-version getter, so the choice it makes can
                    // depend on the device's program firmware.
                    cParser.AddParser(DataFrameCollectionParserFactory.Create(pmuProgramVersion, frameOptions));
                    cParser.AddParser(new DataFrameCollectionParser(frameOptions));
                    cParser.AddParser(new MissingRequestReceiveErrorParser());
                    cParser.AddParser(new DataFrameLostParser(pmuContext));
                    cParser.AddParser(new FlashCompositeResponseParser());
                    cParser.AddParser(new HelloMessageParserComposite(pmuContext.FwVersion.ProgramFw));
                    cParser.AddParser(new SdInfoVersionedParser(pmuProgramVersion));
                    cParser.AddParser(new AtCommandParser(pmuContext));
                    cParser.AddParser(new GpsInfoVersionedParser(pmuProgramVersion));
                    cParser.AddParser(new LogEntryVersionedParser(pmuProgramVersion));
                    cParser.AddParser(new LogEntryObtarelLinkParser());
                    cParser.AddParser(new PmuInfoVersionedParser(pmuProgramVersion));
                    cParser.AddParser(new ScreenDataParser());
                    cParser.AddParser(new ScreenBlockDataParser());
                    cParser.AddParser(new StackDumpParser(pmuContext));
                    // Harmonic and waveform parsers look up cached measurement groups by timestamp
                    // through the self-managed repo taken above.
                    cParser.AddParser(new HarmListResponseParser(pmuContext, cachedMeasGrpRepo.GetMeasurementGroupForTimestamp));
                    cParser.AddParser(new HarmListErrorResponseParser(pmuContext));
                    cParser.AddParser(new FunctionFlagsParser());
                    cParser.AddParser(new WaveformBlockParser(pmuContext.PmuId, cachedMeasGrpRepo.GetMeasurementGroupForTimestamp));
                    cParser.AddParser(new WaveformBlockErrorParser());
                    cParser.AddParser(new LocalTriggerTableV1Parser());
                    cParser.AddParser(new LocalTriggerTableParser());
                    cParser.AddParser(new DigitalInputOutputChangeParser());
                    cParser.AddParser(new DeviceConfigErrorParser());
                    cParser.AddParser(new DeviceConfigSerializer());
                    cParser.AddParser(new PmuAlarmListParser());
                    cParser.AddParser(new PmuAlarmEntryParser(pmuContext.PmuId));
                }

                #region CaC

                // Routes each parsed message type to its consumers. A type can have several
                // consumers; for example IPmuStateInfo goes to four.
                cParser.AddConsumer<IRawPacket>(pmuContextMgr);
                cParser.AddConsumer<IRawPacket>(cs);
                cParser.AddConsumer<MissingRequestReceiveError>(packetMonitor);
                cParser.AddConsumer<IFlashUploadResponse>(pmuContextMgr);
                cParser.AddConsumer<IFlashUploadResponse>(flashUploadManager);
                cParser.AddConsumer<IPmuStateInfo>(pmuContextMgr);
                cParser.AddConsumer<IPmuStateInfo>(fpsManager);
                cParser.AddConsumer<IPmuStateInfo>(flashUploadManager);
                cParser.AddConsumer<IPmuStateInfo>(gpsMgr);
                cParser.AddConsumer<ISdCardStatus>(sdMemTracker);
                cParser.AddConsumer<ISdCardStatus>(sdAlerter);
                cParser.AddConsumer<IBusyErrorStatus>(pmuBerrState);
                cParser.AddConsumer<IDeviceLogEntry>(logEntryAlerter);
                cParser.AddConsumer<IRawScreenInfo>(remoteDeviceManager);
                cParser.AddConsumer<StackDump>(pmuContextMgr);
                cParser.AddConsumer<DeviceFunctionsInfo>(pmuContextMgr);
                cParser.AddConsumer<HarmListResponse>(harmonicDownloader);
                cParser.AddConsumer<DeviceFunctionsInfo>(harmonicDownloader);
                cParser.AddConsumer<RawWaveformBlock>(waveformDownloader);
                cParser.AddConsumer<LocalTriggerSetup>(measSetupManager);
                cParser.AddConsumer<LocalTriggerSetup>(localTriggerTracker);
                cParser.AddConsumer<IDigitalIOState>(digitalIOManager);
                cParser.AddConsumer<DeviceConfigTokens>(remoteConfigManager);
                cParser.AddConsumer<DeviceConfigError>(remoteConfigManager);
                cParser.AddConsumer<AlarmListInfo>(alarmManager);
                cParser.AddConsumer<PmuAlarmEntry>(alarmManager);
                cParser.AddConsumer<ProfilerDump>(diagDumper);
                cParser.AddConsumer<TrapMsg>(diagDumper);
                cParser.AddConsumer<CalibDump>(calibDumper);
                cParser.AddConsumer<RoundtripSyncInfo>(timeSyncer);
                #endregion

                #region CaD
                // Measurement configs produced by the remote config manager go straight to the
                // measurement setup manager.
                remoteConfigManager.AddConsumer<MeasConfig>(measSetupManager);

                #endregion

                #region EaP

                // Every raw packet that reaches the PacketProcessor is passed on to each consumer
                // added here.
                cs.AddConsumer(sdMemTracker);
                cs.AddConsumer(droppedPacketTracker);
                cs.AddConsumer(eventDetailsFlashRangeTracker);
                cs.AddConsumer(fpsManager);
                cs.AddConsumer(gpsMgr);
                cs.AddConsumer(packetMap);
                cs.AddConsumer(packetTimestampManager);
                cs.AddConsumer(frameTransmitter);
                cs.AddConsumer(measSetupManager);
                cs.AddConsumer(packetMonitor);
                cs.AddConsumer(packetAlerter);
                cs.AddConsumer(batteryTracker);
                cs.AddConsumer(mPacketCreator);
                cs.AddConsumer(mGrpMgr);
                cs.AddConsumer(pmuStatsMonitor);
                cs.AddConsumer(flashUploadManager);
                cs.AddConsumer(networkMonitor);
                cs.AddConsumer(sdAlerter);
                cs.AddConsumer(harmonicDownloader);
                cs.AddConsumer(waveformDownloader);
                cs.AddConsumer(localTriggerTracker);
                cs.AddConsumer(digitalIOManager);
                cs.AddConsumer(remoteDeviceManager);
                cs.AddConsumer(pmuHelper);
                cs.AddConsumer(alarmManager);
                cs.AddConsumer(remoteConfigManager);
                cs.AddConsumer(diagDumper);
                cs.AddConsumer(timeSyncer);
                #endregion

                // Publishing the real parser and dispatcher through the shared wrappers happens
                // only after all parsers and consumers are attached.
                pConsumerEventProxy.ActualInstance = cParser;
                cmdNotifierProxy.ActualInstance = commandDispatcher;

                #region UaC

                // Routes user commands by type to the manager that handles them. Raw binary
                // commands are sent through SendRawUserCommand with the current PMU id.
                userCommands.AddConsumer<IFlashUserCommand>(flashUploadManager);
                userCommands.AddConsumer<IPacketTrackingUserCommand>(userFlashRangeTracker);
                userCommands.AddConsumer<ReinitPacketTrackerMapUserCommand>(mGrpMgr);
                userCommands.AddConsumer<GpsLocationRefreshUserCommand>(gpsMgr);
                userCommands.AddConsumer<IRemoteDeviceUserCommand>(remoteDeviceManager);
                userCommands.AddConsumer<ResetSdCardUserCommand>(sdAlerter);
                userCommands.AddConsumer<IChangeCurrentSpeedUserCommand>(currentSpeedManager);
                userCommands.AddConsumer<DisconnectUserCommand>(pmuContextMgr);
                userCommands.AddConsumer<RequestHelloUserCommand>(pmuContextMgr);
                userCommands.AddConsumer<DeviceInfoInvalidatedUserCommand>(pmuHelper);
                userCommands.AddConsumer(DelegateConsumer.From<BinaryUserCommand>(r => SendRawUserCommand(pmuContext.PmuId, commandDispatcher, r)));
                userCommands.AddConsumer<IEventDetailsRequestUserCommand>(epDetailsReqPackTracker);
                userCommands.AddConsumer<WaveformRangeRequestUserCommand>(waveformDownloader);
                userCommands.AddConsumer<EventTriggerTableChangedUserCommand>(localTriggerTracker);
                userCommands.AddConsumer<DigitalOutputChangeUserCommand>(digitalIOManager);
                userCommands.AddConsumer<DeviceConfigTxRxUserCommand>(remoteConfigManager);
                // Registers the remote device manager as the producer of remote screen callbacks
                // for the user command dispatcher.
                userCommands.AddProducer<IRemoteScreenCallback>(remoteDeviceManager);

                #endregion

                #region S

                // data alerters + periodic data updaters
                // (for everything that reads flash PACKETS - so order matters)
                _pipeline.AddStoppableWorkers(
                        packetMonitor,
                        mPacketCreator,
                        pmuContextMgr,
                        parserErrorAlerter,
                        crcWatchdog,
                        lowResPacketTracker,
                        userCommands,
                        gpsMgr,
                        currentSpeedManager,
                        harmonicDownloader,
                        digitalIOManager,
                        waveformDownloader,
                        pmuStatsMonitor,
                        ImmediateWorkDispatcher.From(mPacketCreator).To(_storeData)
                );

                #endregion

                // The cleanup handler is attached before Start, so a pipeline that stops right
                // away still clears the shared wrappers.
                _pipeline.Stopped += Pipeline_Cleanup;

                // This is the first time the pipeline is started. Everything the device needs has
                // been added to the pipeline before this call.
                _pipeline.Start();

                Log.Info("Pipeline started successfully for PMU#", pmuContext.PmuId, " \"",
                        pmuContext.Name ?? "Unknown device", "\"");
            }

            /// <summary>
            /// Sends user-supplied bytes unchanged as a RawCommand, after logging them at warning
            /// level as hex and as sanitized ASCII.
            /// </summary>
            private static void SendRawUserCommand(int pmuId, ICommandDispatcher commandDispatcher, BinaryUserCommand command)
            {
                byte[] cBytes = command.Data;

                // Built for each command with the factory's logger, because this method is static
                // and has no access to the instance log.
                Entities.PmuLog log = new Entities.PmuLog(pmuId, log4net.LogManager.GetLogger(typeof(DefaultPipelineFactory)));

                log.Warn("Sending raw user command to pmu #", pmuId.ToString(), ": (HEX: ",
                        cBytes.AsIndexable().ToHexString(), ") (ASCII: ",
                        cBytes.AsIndexable().ToAsciiSanitizedString(), ")");

                commandDispatcher.SendRequest(new RawCommand(cBytes));
            }

            /// <summary>
            /// Runs once when the pipeline stops: it disconnects the shared wrappers from the
            /// parser and dispatcher and then unsubscribes itself.
            /// </summary>
            private void Pipeline_Cleanup(IPipeline pipeline)
            {
                IDataStoreInternal dataStore = pipeline.GetDataStoreInternal();
                dataStore.GetOrCreateInstance<ParserConsumerEventWrapper>().ActualInstance = null;
                dataStore.GetOrCreateInstance<CommandSentNotifierWrapper>().ActualInstance = null;
                pipeline.Stopped -= Pipeline_Cleanup;
            }
        }
        #endregion

        #region Service
        private readonly Settings _settings;
        public Settings Settings => _settings;

        private readonly IRepoFactory _repoFactory;
        public IRepoFactory RepoFactory => _repoFactory;

        private readonly ILocalCardManager _localCardManager;
        public ILocalCardManager LocalCardManager => _localCardManager;

        private readonly IExportRequestManager _exportRequestManager;
        public IExportRequestManager ExportRequestManager => _exportRequestManager;

        private readonly IDataStoreFactory _pmuDataStore;
        public IDataStoreFactory PmuDataStore => _pmuDataStore;

        private readonly PmuPortProvider _portProvider;
        public PmuPortProvider PortProvider => _portProvider;

        private readonly AsyncDataPersister _asyncDataPersister;
        public AsyncDataPersister AsyncDataPersister => _asyncDataPersister;

        /// <summary>
        /// The port provider is built from the connection settings here but does not start
        /// listening until Start.
        /// </summary>
        public DefaultPipelineFactory(IRepoFactory repoFactory, ILocalCardManager localCardManager, IExportRequestManager exportReqManager,IDataStoreFactory pmuDataStore, AsyncDataPersister asyncDataPersister, IList<PmuConnSettings> connSettings, Settings settings)
        {
            ObjectExt.ThrowIfNull(new object[] { repoFactory, localCardManager, pmuDataStore, exportReqManager, connSettings, settings });
            _repoFactory = repoFactory;
            _asyncDataPersister = asyncDataPersister;
            _localCardManager = localCardManager;
            _exportRequestManager = exportReqManager;
            _pmuDataStore = pmuDataStore;
            _portProvider = new PmuPortProvider(connSettings);
            _settings = settings;
        }

        /// <summary>
        /// Subscribes before starting the provider, so a port that appears right away still
        /// produces a pipeline.
        /// </summary>
        public void Start()
        {
            _portProvider.NewPmuPortAvailable += PortProvider_NewPmuPortAvailable;
            _portProvider.Start();
        }

        /// <summary>
        /// Stops and unsubscribes the provider and then disposes it, so this factory cannot be
        /// started again. The stack trace is logged at Info level, but only when debug logging is
        /// on.
        /// </summary>
        public void Stop()
        {
            if (Log.IsDebugEnabled)
            {
                Log.Info($"Stopping from: {new StackTrace()}");
            }
            _portProvider.Stop();
            _portProvider.NewPmuPortAvailable -= PortProvider_NewPmuPortAvailable;
            _portProvider.Dispose();
        }

        #endregion

        #region Event
        /// <summary>
        /// Raised once for each port, right after CreateForPort, with the pipeline still in its
        /// handshake-only state.
        /// </summary>
        [Description("Raised when NewPipelineCreated.")]
        public event Action<IPipelineFactory, Pipeline> NewPipelineCreated;
        #endregion

        /// <summary>
        /// Runs for each new port reported by the provider: it wraps the port for reading, builds
        /// its pipeline and announces it.
        /// </summary>
        private void PortProvider_NewPmuPortAvailable(IPortProvider sender, PmuConnSettings settings, INotifyPort port)
        {
            PortDataProducer p = new PortDataProducer(port);
            Pipeline pipeline = CreateForPort(settings, p);
            OnNewPipelineCreated(pipeline);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only a disposing call stops the provider, because Stop touches other managed objects.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            Stop();
        }

        /// <summary>
        /// Builds a pipeline that can only recognize a device: everything read goes to both the
        /// handshake parser and the placeholder final parser, and FinalPipelineConstructor
        /// completes the pipeline on the first valid id.
        /// </summary>
        public Pipeline CreateForPort(PmuConnSettings settings, IPortDataProducer port)
        {
            // The proxy has no real context yet. Both watchdog objects receive it now and see the
            // context once FinalPipelineConstructor sets ActualInstance.
            PmuContextProxy pmuContextProxy = new PmuContextProxy();
            ICommandDispatcher commandDispatcher = new WatchdogCommandDispatcher(pmuContextProxy, new CommandDispatcher(port.DataSource));

            CompositeParserConsumer tempParser = new CompositeParserConsumer();

            // frame packets
            tempParser.AddParser(new DataFrameV4CollectionParser());
            // Several frame versions are tried, so a device can be recognized from its data stream
            // alone, without a hello.
            tempParser.AddParser(new DataFrameV3CollectionParser());
            tempParser.AddParser(new DataFrameV2CollectionParser());
            tempParser.AddParser(new DataFrameCollectionParser(MostCompatibleOptions.Instance));

            // PMU "HELLO" response packets
            tempParser.AddParser(new HelloMessageParser());
            tempParser.AddParser(new AtCommandParser());
            tempParser.AddParser(new PingMessageParser());

            // r2 initial handshake messages
            tempParser.AddParser(new BinaryParserWrapper<IPmuStateInfo>(new HelloV2MessageParser(),
                HelloV2MessageParser.ObtarelPmuR2WrapperCookie, 128, null));

            // R2 hellos and frames arrive inside a wrapper marked by the R2 cookie, so the inner
            // parsers are wrapped in BinaryParserWrapper with that cookie.
            tempParser.AddParser(new BinaryParserWrapper<IRawPacket>(new DataFrameR2Parser(),
                HelloV2MessageParser.ObtarelPmuR2WrapperCookie, 8192, null));

            // minimal handshake parsers for sterlink modem
            {
                // Every modem parser gets this combination, the same one
                // ConsumeItem(IPmuStateInfo) assigns to modem hellos, and the frame parsers
                // receive it as DeviceTypeOverride.
                PmuProperties modemPmuProperties = PmuProperties.ObtarelLinkPmu | PmuProperties.Miomir;

                tempParser.AddParser(new BinaryParserWrapper<IPmuStateInfo>(
                    new HelloObtarelLinkMessageParser(),
                    HelloObtarelLinkMessageParser.ObtarelLinkWrapperCookie, 512, null));

                tempParser.AddParser(new BinaryParserWrapper<IPmuStateInfo>(
                    new HelloMessageWithSerialAndCrcParser(modemPmuProperties),
                    HelloObtarelLinkMessageParser.ObtarelLinkWrapperCookie, 512, null));

                tempParser.AddParser(new BinaryParserWrapper<IRawPacket>(
                    new DataFrameV4CollectionParser(new ParserHeaderOptions { DeviceTypeOverride = modemPmuProperties }),
                    HelloObtarelLinkMessageParser.ObtarelLinkWrapperCookie, 8192, null));

                tempParser.AddParser(new BinaryParserWrapper<IRawPacket>(new DataFrameV3CollectionParser(
                    new ParserHeaderOptions { DeviceTypeOverride = modemPmuProperties }),
                    HelloObtarelLinkMessageParser.ObtarelLinkWrapperCookie, 8192, null));

                tempParser.AddParser(new BinaryParserWrapper<IRawPacket>(new DataFrameV2_695CollectionParser(
                        new ParserHeaderOptions { DeviceTypeOverride = modemPmuProperties }),
                    HelloObtarelLinkMessageParser.ObtarelLinkWrapperCookie, 8192, null));
            }

            // One tracker per connection, captured by the BytesReceived lambda, so each port has
            // its own byte count and warning timer.
            TransientConnection temporaryConnection = new TransientConnection(port.DataSource.ToString());
            tempParser.BytesReceived += data => TemporaryParser_BytesReceived(data, temporaryConnection);

            // Placeholder final parser. It holds only NotEnoughDataParser until finalization
            // removes that parser and adds the real ones.
            CompositeParserConsumer finalParserWrapper = new CompositeParserConsumer();
            finalParserWrapper.AddParser(new NotEnoughDataParser()); // replace with junk parser
            ReceiveWatchdog rcvWatchdog = new ReceiveWatchdog(port, pmuContextProxy, Settings.CommMonitor.WatchdogTimeout);
            // Fan-out order is temp parser first, then final parser, for each buffer.
            MultipleCompositeParserConsumer mainParser = new MultipleCompositeParserConsumer(tempParser, finalParserWrapper);

            // The work dispatcher pushes port bytes into the fan-out. The pipeline also holds the
            // command dispatcher and receive watchdog, which FinalPipelineConstructor looks up
            // later through GetWorker.
            Pipeline pipeline = new Pipeline(_pmuDataStore, port, mainParser,
                commandDispatcher,
                rcvWatchdog,

                WorkDispatcher.From((IProducer<byte[]>)port).To(mainParser)
            );

            // Only the temp parser reports to the finalizer: a raw frame or a state message with a
            // valid id triggers finalization.
            FinalPipelineConstructor finalHandler = new FinalPipelineConstructor(this, pipeline, tempParser, finalParserWrapper, pmuContextProxy);
            tempParser.AddConsumer<IRawPacket>(finalHandler);
            tempParser.AddConsumer<IPmuStateInfo>(finalHandler);

            // compute and send pong response
            tempParser.AddConsumer(DelegateConsumer.From<PingMessage>(m => {
                // Every ping recognized during the handshake gets an immediate pong through the
                // command dispatcher.
                commandDispatcher.SendRequest(new PingResponseCommand());
            }));

            // handshake with the wam software
            if (settings.PmuId.HasValue)
            {
                // When the connection settings carry a PMU id, a handshake request is written
                // straight to the port, bypassing the command dispatcher, before this method
                // returns.
                Log.Debug("Sending handshake command to PMU ", settings.PmuId.Value);
                IPortCommand handshakeCmd = CommandDispatcher.DefaultCommandWrapper(new PmuHandshakeRequest(settings.PmuId.Value));
                port.DataSource.WriteData(handshakeCmd.GetBytes(port.DataSource));
            }

            return pipeline;
        }

        /// <summary>
        /// Logs every chunk from an unidentified device. For example, with the connection created
        /// at second 0, chunks at 31, 35 and 42 produce warnings at 31 and 42 only: the first
        /// passes the 30-second grace period, and 35 is within 10 seconds of the last warning.
        /// </summary>
        private void TemporaryParser_BytesReceived(byte[] data, TransientConnection connection)
        {
            Log.Info("New connection, unknown PMU (", connection.PortInfo, "): received ", data.Length, " bytes");
            connection.TotalBytesReceived += data.Length;
            if (connection.TimeCreated.SecondsElapsed() > 30)
            {
                if (connection.LastWarningTime == null ||
                    connection.LastWarningTime.Value.SecondsElapsed() > 10)
                {
                    Log.Warn("Unknown device is connected to (", connection.PortInfo, "). Received ",
                        connection.TotalBytesReceived, " B total since device connected (",
                        connection.TimeCreated.SecondsElapsed().ToStringInvariant("0"),
                        " seconds ago) but no HELLO/frame received yet. PLEASE ADVISE");
                    connection.LastWarningTime = TimeProvider.UtcNow;
                }
            }
        }

        /// <summary>
        /// Virtual so subclasses can change how new pipelines are announced. Without subscribers it
        /// does nothing.
        /// </summary>
        public virtual void OnNewPipelineCreated(Pipeline p)
        {
            NewPipelineCreated?.Invoke(this, p);
        }

    }
}
