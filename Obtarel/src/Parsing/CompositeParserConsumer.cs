/*
 * Collects raw bytes from ConsumeItem and turns them into typed messages by trying every
 * registered parser in registration order until one reports Success. In the default mode input is
 * appended to a shared BinaryQueue under _bufferLock and ParseFromQueue drains it: a Success
 * removes NextOffset bytes, an error result removes one byte, and NotEnoughData waits for more
 * input. With OneMessagePerConsumedInput each input is parsed alone without the queue. Consumers
 * are attached to parsers by message type, and successful values are consumed inline or handed to
 * a WorkDispatcher thread. Events report each attempt, skipped bytes and leftover data at stop,
 * which ParserErrorLogger turns into throttled log output.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Log4Net;
using Obtarel.Threading;
using Obtarel.Timers;
using log4net;
// ReSharper disable MemberCanBePrivate.Global

namespace Obtarel.Parsing
{
    using static IIndexableExt;

    /// <summary>
    /// Carries one successful parse value, the parser consumer that produced it and the UTC time it
    /// was created; the async path queues it to the dispatcher, and both paths pass it to
    /// SuccessfullyConsumed.
    /// </summary>
    public class ParsedItem
    {
        public readonly IParserConsumer ParserConsumer;
        public readonly object ParsedObject;
        public readonly DateTime TimeParsed;

        public ParsedItem(IParserConsumer parserConsumer, object value)
        {
            // Stamped at construction so ForwardParsedItems can measure how long the item waited
            // in the dispatcher queue.
            TimeParsed = TimeProvider.UtcNow;
            ParsedObject = value;
            ParserConsumer = parserConsumer;
        }
    }

    public sealed partial class CompositeParserConsumer : IConsumer<byte[]>,
                                                  IStoppable,
                                                  IConsumer<IIndexable<byte>>,
                                                  ICompositeParserConsumer
    {
        #region Fields

        /// <summary>
        /// General log for warnings, errors and lifecycle messages.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("CompositeParserConsumer");

        /// <summary>
        /// Separate logger used only by Enqueue for hex dumps, so they can be switched on without
        /// the rest.
        /// </summary>
        private static readonly ILog LogDBG = LogManager.GetLogger("CompositeParserConsumerDebug");

        /// <summary>
        /// Profiles each parser by ParserName, each consumer by ConsumerName, the parse loop and
        /// the event raisers.
        /// </summary>
        private static IProfiler Profile = Profiler.GetProfiler("CompositeParserConsumerProfiler");


        /// <summary>
        /// Created only when asyncConsumers is true and null otherwise, which is why StopInternal
        /// checks it for null.
        /// </summary>
        private readonly WorkDispatcher<ParsedItem> _workDispatcher;

        // ReSharper disable once InconsistentNaming
        private ReadOnlyCollection<IParserConsumer> _parserConsumers = new ReadOnlyCollection<IParserConsumer>(new List<IParserConsumer>());

        /// <summary>
        /// FIFO of bytes not yet parsed, shared by all parsers; the queued path only touches it
        /// while holding _bufferLock.
        /// </summary>
        private readonly BinaryQueue _inputQueue = new BinaryQueue(16384); // This is faster than Queue<byte>!

        /// <summary>
        /// Taken through Acquire(Profile) when parsing, and through Monitor.TryEnter with a 3
        /// second timeout when clearing or stopping.
        /// </summary>
        private readonly TimedLock _bufferLock = new TimedLock(typeof(CompositeParserConsumer));

        /// <summary>
        /// Volatile so that a Stop on another thread is seen by the parse loops, which check it
        /// before each input, between parsers and on every pass.
        /// </summary>
        private volatile bool _ending;

        private readonly bool _asyncConsumers;

        /// <summary>
        /// Throttles exception logging: an exception is logged only when more than 30 seconds have
        /// passed on this timer, and the timer is then reset.
        /// </summary>
        private ElapsedTimer _exceptionWhileParsingLog = ElapsedTimer.Create(false);

        /// <summary>
        /// Set by OnFailedParsing and cleared by the next OnSuccessfullyParsed, which then reports
        /// the bytes gathered in _skippedData.
        /// </summary>
        private volatile bool _lastParsingFailed = false;

        /// <summary>
        /// Holds bytes dropped since the last success so they can be reported together;
        /// OnFailedParsing stops adding to it near 64 KiB.
        /// </summary>
        private BinaryQueue _skippedData = new BinaryQueue(16384);

        #endregion

        /// <summary>
        /// Creates a parser with optionally asynchronous consumption
        /// </summary>
        /// <param name="asyncConsumers">Indicate if the consumers should inherit from the original parsing thread or should be dispatched into it's own internal thread</param>
        public CompositeParserConsumer(bool asyncConsumers = false)
        {
            // With asyncConsumers false no dispatcher exists, and each parser consumes its own
            // result on the thread that called ConsumeItem.
            _asyncConsumers = asyncConsumers;
            if (asyncConsumers)
            {
                // The dispatcher calls ForwardParsedItems for each ParsedItem that RunAllParsers
                // queues.
                _workDispatcher = new WorkDispatcher<ParsedItem>(DelegateConsumer.From<ParsedItem>(ForwardParsedItems));
                _workDispatcher.FlushAllItemsWhenStopping = false;
                _workDispatcher.ItemsProducedTimeout = 60000;
                _workDispatcher.Start();
            }
        }

        #region Parser Consumer logic

        /// <summary>
        /// Runs on the dispatcher thread. It warns when the item waited more than 2 seconds (an
        /// item parsed 3.5 s earlier logs "3.5s"), then hands ParsedObject to the item's consumer
        /// and raises SuccessfullyConsumed inside a profile step named after that consumer.
        /// </summary>
        void ForwardParsedItems(ParsedItem item)
        {
            var timeSinceParsing = item.TimeParsed.SecondsElapsed();
            if (timeSinceParsing > 2)
            {
                Log.Warn($"Processing was delayed for {timeSinceParsing:0.0}s for item {item}");
            }
            using (var profl = Profile.Step(item.ParserConsumer.ConsumerName))
            {
                item.ParserConsumer.Consume(item.ParsedObject);
                OnSuccessfullyConsumed(item);
            }
        }

        /// <summary>
        /// Waits up to 3 seconds for the buffer lock; if the lock cannot be taken, the queue is
        /// still cleared, without the lock, after a warning.
        /// </summary>
        public void ClearInputBuffer()
        {
            if (Monitor.TryEnter(_bufferLock, 3000))
            {
                try
                {
                    Log.Info("Queue was cleared");
                    _inputQueue.Clear();
                }
                finally
                {
                    Monitor.Exit(_bufferLock);
                }
            }
            else
            {
                Log.Warn("Unable to acquire lock (queue will be cleared anyway)");
                _inputQueue.Clear();
            }
        }

        /// <summary>
        /// Reads the count without taking _bufferLock.
        /// </summary>
        public int QueueLength => _inputQueue.Count;

        /// <summary>
        /// Copy-on-write: builds a new list and swaps the field, so a foreach already running in
        /// RunAllParsers keeps its old snapshot. Registration order is the order parsers are tried,
        /// and the earliest Success wins.
        /// </summary>
        public void AddParser<Tparser>(IParser<Tparser> subParser)
        {
            var existing = _parserConsumers.ToList();
            // The fixed instance is wrapped in a provider lambda so both overloads create the same
            // ParserConsumer type.
            existing.Add(new ParserConsumer<Tparser>(() => subParser));
            _parserConsumers = new ReadOnlyCollection<IParserConsumer>(existing);
        }

        public void AddParser<Tparser>(Func<IParser<Tparser>> subParserProvider)
        {
            var existing = _parserConsumers.ToList();
            existing.Add(new ParserConsumer<Tparser>(subParserProvider));
            _parserConsumers = new ReadOnlyCollection<IParserConsumer>(existing);
        }

        /// <summary>
        /// Removes every entry whose runtime type is exactly ParserConsumer&lt;Tparser&gt;, again
        /// swapping in a new list.
        /// </summary>
        public void RemoveParsers<Tparser>()
        {
            var existing = _parserConsumers.ToList();
            existing.RemoveAll(p => p is ParserConsumer<Tparser>);
            _parserConsumers = new ReadOnlyCollection<IParserConsumer>(existing);
        }

        public void RemoveAllParsers()
        {
            _parserConsumers = new ReadOnlyCollection<IParserConsumer>(new List<IParserConsumer>());
        }

        /// <summary>
        /// Attaches the consumer to every parser registered at this point whose result type is
        /// Tconsumer. A parser whose result type is IEnumerable&lt;Tconsumer&gt; gets the consumer
        /// wrapped in a QueueConsumer instead. The direct match is checked first. Parsers added
        /// later do not receive the consumer. When nothing matches, an InvalidOperationException is
        /// thrown unless IgnoreConsumersForMissingParsers is set.
        /// </summary>
        public void AddConsumer<Tconsumer>(IConsumer<Tconsumer> consumer)
        {
            bool foundMatch = false;
            foreach (var parser in _parserConsumers)
            {
                var parserConsumer = parser.ParserConsumerInfo;

                // Parser that directly produces the consumer message
                var singleConsumerParser = parserConsumer as IParserConsumerInfo<Tconsumer>;
                if (singleConsumerParser != null)
                {
                    singleConsumerParser.AddConsumer(consumer);
                    foundMatch = true;
                }
                else
                {
                    // Parser that produces full sets of packets that should be consumed together
                    var queueParser = parserConsumer as IParserConsumerInfo<IEnumerable<Tconsumer>>;
                    if (queueParser != null)
                    {
                        queueParser.AddConsumer((IConsumer<IEnumerable<Tconsumer>>)new QueueConsumer<Tconsumer>(consumer));
                        foundMatch = true;
                    }
                }
            }
            if (!foundMatch && !IgnoreConsumersForMissingParsers)
            {
                throw new InvalidOperationException("Tried to add the consumer ({0}) for type {1}, but there is no parser registered for this message type.".FormatWith(consumer.GetType().Name, 
                                                    typeof(Tconsumer).Name));
            }
        }

        /// <summary>
        /// Mirrors AddConsumer. For sequence parsers it removes the QueueConsumer wrappers whose
        /// ParentConsumer is this consumer, and it does nothing when the consumer is not found.
        /// </summary>
        public void RemoveConsumer<Tconsumer>(IConsumer<Tconsumer> consumer)
        {
            foreach (IParserConsumer parser in _parserConsumers)
            {
                object parserConsumer = parser.ParserConsumerInfo;
                // Parser that directly produces the consumer message
                var singleConsumerParser = parserConsumer as IParserConsumerInfo<Tconsumer>;
                if (singleConsumerParser != null)
                {
                    singleConsumerParser.RemoveConsumer(consumer);
                }
                else
                {
                    // Parser that produces full sets of packets that should be consumed together
                    var queueParser = parserConsumer as IParserConsumerInfo<IEnumerable<Tconsumer>>;
                    if (queueParser != null)
                    {
                        queueParser.RemoveConsumers(q => q is QueueConsumer<Tconsumer>
                                                         && ((QueueConsumer<Tconsumer>)q).ParentConsumer == consumer);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores all input once stopping has begun, and raises BytesReceived with an array copy
        /// before any parsing. In one-message mode the item is parsed directly without the queue or
        /// lock, and NotEnoughData or UnsupportedData records up to its first 256 bytes as skipped.
        /// Otherwise the bytes are appended and the whole queue is parsed while the lock is held.
        /// </summary>
        public void ConsumeItem(IIndexable<byte> item)
        {
            if (_ending)
                return;

            BytesReceived?.Invoke(item.ToArray());
            
            if (OneMessagePerConsumedInput)
            {
                var result = RunAllParsers(item);
                if (result.Type == ParserResultType.NotEnoughData || result.Type == ParserResultType.UnsupportedData)
                {
                    OnFailedParsing(result, item, false);
                    return;
                }
            }
            else
            {
                using (var acquiredLock = _bufferLock.Acquire(Profile))
                {
                    Enqueue(item.ToArray());
                    ParseFromQueue();
                }
            }
        }

        /// <summary>
        /// Same flow as the IIndexable overload, but the caller's array is passed to BytesReceived
        /// and enqueued directly.
        /// </summary>
        public void ConsumeItem(byte[] item)
        {
            if (_ending)
                return;

            BytesReceived?.Invoke(item);
            
            if (OneMessagePerConsumedInput)
            {
                var result = RunAllParsers(item.AsIndexable());
                if (result.Type == ParserResultType.NotEnoughData || result.Type == ParserResultType.UnsupportedData)
                {
                    OnFailedParsing(result, item.AsIndexable(), false);
                    return;
                }
            }
            else
            {
                using (var acquiredLock = _bufferLock.Acquire(Profile))
                {
                    Enqueue(item);
                    ParseFromQueue();
                }
            }
        }


        /// <summary>
        /// Tries each parser in turn on the same input. Every attempt raises SingleParserResult,
        /// and an exception is turned into a ParserResult. The first Success returns at once;
        /// otherwise the best result seen is returned. A Stop before or after any parser returns
        /// NotEnoughData, so the queue loop ends.
        /// </summary>
        private IParserResult RunAllParsers(IIndexable<byte> input)
        {
            IParserResult finalResult = ParserResult.UnsupportedData;
            IParserConsumer finalConsumer = null;
            foreach (var singleParser in _parserConsumers)
            {
                IParserResult result = ParserResult.UnsupportedData;
                if (_ending)
                    return ParserResult.NotEnoughData;

                try
                {
                    // In async mode the parser only parses, and a success is queued for the
                    // dispatcher; in sync mode TryParseAndConsume also delivers the value to
                    // consumers before this method continues.
                    if (_asyncConsumers)
                    {
                        using (var profl = Profile.Step(singleParser.ParserName))
                        {
                            result = singleParser.TryParse(input);
                        }
                        if (result.Type == ParserResultType.Success)
                        {
                            _workDispatcher.ConsumeItem(new ParsedItem(singleParser, result.Value));
                        }
                    }
                    else
                    {
                        result = singleParser.TryParseAndConsume(input);
                    }
                    // Any type other than the three normal outcomes (for example a CRC or parsing
                    // error) also raises SingleParserFailed.
                    if (result.Type != ParserResultType.NotEnoughData &&
                        result.Type != ParserResultType.UnsupportedData &&
                        result.Type != ParserResultType.Success)
                    {
                        OnSingleParserFailed(singleParser, result, _inputQueue);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged only if 30 seconds have passed since the last one;
                    // it is still turned into a result either way.
                    if (_exceptionWhileParsingLog.SecondsElapsed64 > 30)
                    {
                        Log.Error("Exception while parsing: ", ex);
                        _exceptionWhileParsingLog.Reset();
                    }
                    result = new ParserResult(ex);
                }

                OnSingleParserResult(_inputQueue, singleParser, result);

                if (_ending)
                    return ParserResult.NotEnoughData;

                // Only a strictly better type replaces the kept result, so on equal types the
                // earlier parser's result is kept.
                if (result.Type.IsBetterThan(finalResult.Type))
                {
                    finalResult = result; // use the best result as result type for the parsers
                    finalConsumer = singleParser;
                }
                if (result.Type == ParserResultType.Success)
                {
                    // Both success events are raised with the result as the parser returned it,
                    // before the offset checks below adjust it.
                    OnSuccessfullyParsed(_inputQueue, singleParser, result);
                    if (!_asyncConsumers)
                        OnSuccessfullyConsumed(new ParsedItem(singleParser, result));
                    // check for invalid implementation that returned success, but wants to use more bytes than available
                    if (result.NextOffset > input.Length)
                    {
                        Log.Error($"Parser Implementation Error!! Parser {singleParser.ParserName} returned Success with next offset {result.NextOffset}, but queue length was {input.Length}");
                        result = result.ChangeOffset(1);
                    }
                    if (result.NextOffset < 1)
                    {
                        Log.Error($"Parser Implementation Error!! Parser {singleParser.ParserName} returned Success with next offset {result.NextOffset} - must skip at least 1 byte");
                        result = result.ChangeOffset(1);
                    }

                    return result;
                }
            }
            // In one-message mode the input should be a complete message, so NotEnoughData is
            // logged together with a hex dump of the input.
            if (OneMessagePerConsumedInput && finalResult.Type == ParserResultType.NotEnoughData)
            {
                Log.Error($"{finalConsumer?.ParserName} returned \"{finalResult.Type}/{finalResult.Message}\" for a wrapped message, buffer len = {input.Length}, contents: \r\n" +
                          input.DumpToFormattedHexString());
            }

            return finalResult;
        }

        // Private only parsing loop
        private void ParseFromQueue()
        {
            // Must run while holding _bufferLock. It repeats while bytes remain and the last
            // result was not NotEnoughData. An error result (per IsError) reports the front byte
            // and drops it to resynchronise, and a Success drops NextOffset bytes. For example, 20
            // queued bytes and a success with NextOffset 8 leave 12 bytes to parse on the next
            // pass.
            using (var tot = Profile.Step("ParseAndEnqueueResults"))
            {
                IParserResult lastGlobalResult = ParserResult.UnsupportedData;

                try
                {
                    // as long as it's parsable or clear enough not longer parsable
                    while (_inputQueue.Length > 0 &&
                           lastGlobalResult.Type != ParserResultType.NotEnoughData)
                    {
                        if (_ending)
                            return;

                        // This view takes no lock of its own; it depends on the _bufferLock held
                        // by the caller.
                        var indexableView = _inputQueue.GetNonLockingIndexableView();
                        lastGlobalResult = RunAllParsers(indexableView);

                        if (lastGlobalResult.Type.IsError())
                        {
                            OnFailedParsing(lastGlobalResult, _inputQueue);
                            _inputQueue.Skip(1);
                        }
                        else if (lastGlobalResult.Type == ParserResultType.Success)
                        {
                            _inputQueue.Skip(lastGlobalResult.NextOffset);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_exceptionWhileParsingLog.SecondsElapsed64 > 30)
                    {
                        Log.Error("Error in composite parser: ", ex);
                        _exceptionWhileParsingLog.Reset();
                    }
                    OnFailedParsing(new ParserResult(ex), ListIndexable<byte>.Empty);
                }
            }
        }

        /// <summary>
        /// Adds the item to the COMPOSITE queue - i.e. This is NOT a standalone queue and takes data from ALL parsers
        /// </summary>
        private void Enqueue(byte[] item)
        {
            // The hex dump of the first 64 bytes is built only when debug logging is on, which
            // avoids the formatting cost otherwise.
            _inputQueue.Enqueue(item);
            if (LogDBG.IsDebugEnabled)
            {
                LogDBG.Debug("Enqueued ", item.Length, " bytes (dumping first 64B):\r\n", DumpHelper.DumpHexData(item.AsIndexable().Take(64)),
                             "\r\nTotal FIFO length is now ", _inputQueue.Length);
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised for result types other than NotEnoughData, UnsupportedData and Success, with the
        /// shared input queue as the buffer.
        /// </summary>
        public event Action<CompositeParserConsumer, IParserConsumer, IParserResult, IIndexable<byte>> SingleParserFailed;
        // ReSharper disable once UnusedMember.Local
        private void OnSingleParserFailed(IParserConsumer parserConsumer, IParserResult result, BinaryQueue queue)
        {
            SingleParserFailed?.Invoke(this, parserConsumer, result, queue);
        }

        /// <summary>
        /// Receives up to 4096 leftover bytes taken from the queue by StopInternal, or an empty
        /// buffer.
        /// </summary>
        public event Action<IIndexable<byte>> Stopping;
        private void OnStopping(IIndexable<byte> indexer)
        {
            Stopping?.Invoke(indexer);
        }

        /// <summary>
        /// Raised for every parser attempt, including ones that threw; the profile step is entered
        /// only when there is a subscriber.
        /// </summary>
        public event Action<IIndexable<byte>, IParserConsumer, IParserResult> SingleParserResult;
        // ReSharper disable once UnusedMember.Local
        private void OnSingleParserResult(IIndexable<byte> indexer, IParserConsumer parserConsumer, IParserResult result)
        {
            if (SingleParserResult != null)
            {
                using (var prf = Profile.Step("OnSingleParserResult"))
                {
                    SingleParserResult?.Invoke(indexer, parserConsumer, result);
                }
            }
        }

        /// <summary>
        /// When true, each ConsumeItem call is treated as exactly one complete message and the
        /// shared queue is bypassed.
        /// </summary>
        public bool OneMessagePerConsumedInput { get; set; }

        /// <summary>
        /// When true, AddConsumer silently ignores consumers that no registered parser can feed.
        /// </summary>
        public bool IgnoreConsumersForMissingParsers { get; set; }

        /// <summary>
        /// Not raised when a failure happens. OnFailedParsing only buffers bytes and sets
        /// _lastParsingFailed, and does nothing at all without a subscriber. The event fires on the
        /// next success with all bytes skipped since then: three single-byte skips followed by a
        /// success give one event carrying 3 bytes.
        /// </summary>
        public event Action<IParserResult, IIndexable<byte>> FailedParsing;
        // ReSharper disable once UnusedMember.Local
        private void OnFailedParsing(IParserResult result, IIndexable<byte> indexer, bool storeFirstByteOnly = true)
        {
            if (FailedParsing == null)
                return;

            if (indexer.Length > 0)
            {
                if (storeFirstByteOnly)
                {
                    // Single bytes stop being stored at 65536; the 256-byte chunks below stop at
                    // 65280, so the buffer holds at most 65535 bytes (65279 + 256).
                    if (_skippedData.Count < 65536) // limit to 64k since we don't want to consume too much memory
                        _skippedData.Enqueue(indexer[0]);
                }
                else
                {
                    if (_skippedData.Count < 65280)
                        _skippedData.Enqueue(indexer.Take(256).ToArray());
                }
            }
            _lastParsingFailed = true;
        }

        /// <summary>
        /// Raised with the raw input before parsing, even when no parser succeeds.
        /// </summary>
        public event Action<byte[]> BytesReceived;

        public event Action<IIndexable<byte>, IParserConsumer, IParserResult> SuccessfullyParsed;
        // ReSharper disable once UnusedMember.Local
        private void OnSuccessfullyParsed(IIndexable<byte> indexer, IParserConsumer parserConsumer, IParserResult result)
        {
            // Flushes the pending failure report first. The IParserResult passed to FailedParsing
            // is this successful result, and the skipped bytes are copied before the buffer is
            // cleared.
            if (_lastParsingFailed)
            {
                FailedParsing?.Invoke(result, _skippedData.ToArray().AsIndexable());
                _lastParsingFailed = false;
                _skippedData.Clear();
            }
            if (SuccessfullyParsed != null)
            {
                using (var prf = Profile.Step("OnSuccessfullyParsed"))
                {
                    SuccessfullyParsed?.Invoke(indexer, parserConsumer, result);
                }
            }
        }

        /// <summary>
        /// Raised after consumption: from ForwardParsedItems in async mode, or from RunAllParsers
        /// in sync mode after TryParseAndConsume has delivered the value.
        /// </summary>
        public event Action<ParsedItem> SuccessfullyConsumed;

        // ReSharper disable once UnusedMember.Local
        private void OnSuccessfullyConsumed(ParsedItem item)
        {
            if (SuccessfullyConsumed != null)
            {
                using (var prf = Profile.Step("OnSuccessfullyConsumed"))
                {
                    SuccessfullyConsumed?.Invoke(item);
                }
            }
        }

        #endregion

        #region Lifetime

        public void Stop()
        {
            StopInternal();
        }

        /// <summary>
        /// Only the first call has any effect, because _ending is checked and set here; setting it
        /// early makes running parse loops exit. When warningIfNotEmpty is true, up to 4096 queued
        /// bytes are copied under the lock (3 s timeout). The queue is then cleared whether or not
        /// the lock was taken, the dispatcher is stopped, and Stopping receives the copied bytes.
        /// </summary>
        public void StopInternal(bool warningIfNotEmpty = true)
        {
            Log.Info("Started stopping...");
            if (_ending) return;
            _ending = true;
            // tell parser thread to exit
            Log.Info("Clearing input queue");

            IList<byte> leftover = new byte[0];

            if (warningIfNotEmpty)
            {
                var queueLen = _inputQueue.Count;
                if (queueLen > 0) // take a look for debug info
                {
                    if (Monitor.TryEnter(_bufferLock, 3000))
                    {
                        try
                        {
                            if (queueLen > 0)
                                leftover = _inputQueue.Take(4096).ToList();
                            
                        }
                        finally
                        {
                            Monitor.Exit(_bufferLock);
                        }
                    }
                    else
                    {
                        Log.Warn("Unable to acquire lock while stopping");
                    }
                }
                

                // Falls back to an empty buffer so OnStopping always gets a non-null value.
                leftover = leftover ?? new byte[0];

                if (queueLen > 0)
                {
                    Log.Info("Input queue still contains {0} bytes".FormatWith(queueLen));
                }
            }
            _inputQueue.Clear();

            if (_workDispatcher != null)
            {
                Log.Info("Stopping work dispatcher");
                _workDispatcher.Stop();
            }

            Log.Info("Notifying listeners...");
            OnStopping(leftover.AsIndexable());
            Log.Info("Fully stopped");
        }

        #endregion
    }

    /// <summary>
    /// Subscribes to a composite's SingleParserResult, FailedParsing and Stopping events in every
    /// constructor, and Stop removes the subscriptions. Skipped-data reports and parser error
    /// reports each have their own 30 second throttle. Subclasses can prefix messages and react to
    /// skipped or leftover data through the protected virtual hooks.
    /// </summary>
    [CLSCompliant(false)]
    public class ParserErrorLogger : IStoppable
    {
        protected readonly ILog Log = LogManager.GetLogger(typeof(ParserErrorLogger));
        /// <summary>
        /// Sink for finished messages: either the callback passed to the constructor or LogMessage
        /// writing to Log.
        /// </summary>
        protected readonly Action<log4net.Core.Level, string> _logger;
        protected readonly ICompositeParserConsumer _parser;
        private ElapsedTimer _failedParsingError = ElapsedTimer.Create(false);
        private ElapsedTimer _parserResultError = ElapsedTimer.Create(false);
        /// <summary>
        /// Upper bound, in bytes, on any hex or ASCII dump this class writes.
        /// </summary>
        private const int MaxLenToDump = 5120;

        public ParserErrorLogger(Action<log4net.Core.Level, string> logger, ICompositeParserConsumer parser)
        {
            _logger = logger;
            _parser = parser;
            Log = LogManager.GetLogger(typeof(ParserErrorLogger));
            AttachHandlers();
        }

        public ParserErrorLogger(ICompositeParserConsumer parser)
        {
            _logger = LogMessage;
            _parser = parser;
            Log = LogManager.GetLogger(typeof(ParserErrorLogger));
            AttachHandlers();
        }

        public ParserErrorLogger(ILog log, ICompositeParserConsumer parser)
        {
            Log = log;
            _logger = LogMessage;
            _parser = parser;
            AttachHandlers();
        }

        /// <summary>
        /// Called before each message is built so a subclass can write a prefix into the builder.
        /// </summary>
        protected virtual void OnStartLogMessage(System.Text.StringBuilder sb)
        {
        }

        /// <summary>
        /// Maps levels by threshold: Fatal and Error go to Error, Warn to Warn, Info to Info, and
        /// anything lower to Debug.
        /// </summary>
        private void LogMessage(log4net.Core.Level level, string s)
        {
            if (level >= log4net.Core.Level.Error)
                Log.Error(s);
            else if (level >= log4net.Core.Level.Warn)
                Log.Warn(s);
            else if (level >= log4net.Core.Level.Info)
                Log.Info(s);
            else
                Log.Debug(s);
        }

        void AttachHandlers()
        {
            _parser.SingleParserResult += Parser_SingleParserResult;
            _parser.FailedParsing += Parser_FailedParsing;
            _parser.Stopping += Parser_Stopping;
        }

        void DetachHandlers()
        {
            _parser.SingleParserResult -= Parser_SingleParserResult;
            _parser.FailedParsing -= Parser_FailedParsing;
            _parser.Stopping -= Parser_Stopping;
        }

        void Parser_Stopping(IIndexable<byte> buffer)
        {
            FinalDump(buffer);
        }

        /// <summary>
        /// Logs at Info only when leftover bytes exist, and then calls OnContainsUnparsedData with
        /// them.
        /// </summary>
        private void FinalDump(IIndexable<byte> buffer)
        {
            if (buffer.Length > 0)
            {
                string message = null;
                using (var so = StringBuilderPool.GetPooledObject4k("FinalDump"))
                {
                    var sb = so.Object;
                    OnStartLogMessage(sb);
                    sb.AppendLine("Warning! Buffer still has unparsed data: ");
                    AppendAsAscii(buffer, MaxLenToDump, sb);
                    message = sb.ToString();
                }
                _logger(log4net.Core.Level.Info, message);
                OnContainsUnparsedData(buffer);
            }
        }

        protected virtual void OnSkipped(IParserResult result, IIndexable<byte> buffer)
        {
        }

        protected virtual void OnContainsUnparsedData(IIndexable<byte> buffer)
        {
        }

        /// <summary>
        /// Logs at most one skipped-data report every 30 seconds; reports inside that window are
        /// dropped, and OnSkipped is not called for them.
        /// </summary>
        void Parser_FailedParsing(IParserResult result, IIndexable<byte> buffer)
        {
            if (_failedParsingError.SecondsElapsed64 < 30)
                return;

            _failedParsingError.Reset();

            string message = null;
            using (var so = StringBuilderPool.GetPooledObject2k("Parser_FailedParsing"))
            {
                var sb = so.Object;
                OnStartLogMessage(sb);
                sb.AppendLine("Warning! Data was skipped during parsing: ");
                AppendAsAscii(buffer, MaxLenToDump, sb);
                message = sb.ToString();
            }
            _logger(log4net.Core.Level.Warn, message);

            OnSkipped(result, buffer);
        }

        /// <summary>
        /// Reacts only to CrcError and ErrorDuringParsing, sharing one 30 second throttle. For a
        /// CRC error the dump covers NextOffset bytes, with 0 or more than 5120 replaced by 5120:
        /// NextOffset 40 dumps 40 bytes. Both kinds are logged at Error, and only the unexpected
        /// kind includes the exception.
        /// </summary>
        void Parser_SingleParserResult(IIndexable<byte> buffer, IParserConsumer singleParser, IParserResult result)
        {
            if (result.Type != ParserResultType.CrcError &&
                result.Type != ParserResultType.ErrorDuringParsing)
                return;

            if (_parserResultError.SecondsElapsed64 < 30)
                return;

            _parserResultError.Reset();
            if (result.Type == ParserResultType.CrcError)
            {
                int maxlen = result.NextOffset;
                if (maxlen == 0 || maxlen > MaxLenToDump) maxlen = MaxLenToDump;
                LogError("CRC", buffer, singleParser, result, maxlen, false, false);
            }
            else if (result.Type == ParserResultType.ErrorDuringParsing)
            {
                LogError("UNEXPECTED", buffer, singleParser, result, MaxLenToDump, false, true);
            }
        }

        /// <summary>
        /// Builds the header from the type tag, parser name and result message ("N/A" when null),
        /// optionally adds the exception text, then dumps the buffer limited to maxLen.
        /// </summary>
        private void LogError(string type, IIndexable<byte> buffer, IParserConsumer parser, IParserResult result, int maxLen, bool warn, bool includeException)
        {
            string message = null;
            using (var so = StringBuilderPool.GetPooledObject2k("LogError"))
            {
                var sb = so.Object;
                OnStartLogMessage(sb);
                sb.Append(type);
                sb.Append(" ERROR while parsing [");
                sb.Append(parser.ParserName);
                sb.AppendLine("]");
                sb.Append("  Additional info: \"");
                sb.Append(result.Message ?? "N/A");
                sb.AppendLine("\"");

                if (includeException)
                {
                    sb.Append("  ParserException: ");
                    if (result.Exception != null)
                        sb.Append(result.Exception);
                    else
                        sb.AppendLine("N/A");
                }

                AppendAsAscii(buffer, maxLen, sb);
                message = sb.ToString();
            }

            var level = warn ? log4net.Core.Level.Warn : log4net.Core.Level.Error;
            _logger(level, message);
        }

        /// <summary>
        /// Writes the total length, a truncation note when needed, then hex and sanitized ASCII
        /// forms of the possibly limited buffer. For example, 6000 bytes with maxLen 5120 report
        /// 6000 bytes but dump only the first 5120.
        /// </summary>
        public static void AppendAsAscii(IIndexable<byte> buffer, int maxLen, System.Text.StringBuilder sb)
        {
            sb.Append("Buffer contains {0} bytes".FormatWith(buffer.Length));
            if (buffer.Length > maxLen)
            {
                sb.Append(" (dump will be limited to {0} bytes)".FormatWith(maxLen));
                sb.AppendLine();
                buffer = buffer.Limit(maxLen);
            }
            else
            {
                sb.AppendLine();
            }
            sb.Append("  Received data (HEX): \"");
            sb.Append(buffer.ToHexString());
            sb.AppendLine("\"");
            sb.Append("  Received data (ASCII): \"");
            sb.Append(buffer.ToAsciiSanitizedString());
            sb.AppendLine("\"");
        }

        public void Stop()
        {
            DetachHandlers();
        }
    }

    // extensions
    public static class CompositeParserConsumerExt
    {
        public static CompositeParserConsumer WrapInSuperParser(this ICompositeParserConsumer @this, IParser<IIndexable<byte>> superCookieParser, bool stopParentWhenStopping = true)
        {
            var superCookieConsumer = new CompositeParserConsumer();
            superCookieConsumer.AddParser(superCookieParser);
            superCookieConsumer.AddConsumer(@this);
            // Declared before assignment so the lambda can refer to its own variable and
            // unsubscribe itself.
            Action<IIndexable<byte>> stopHandler = null /*explicit declaration*/;
            // When the outer parser stops, the handler unsubscribes first and then stops @this, so
            // the inner stop happens once per outer stop.
            stopHandler = _ =>
            {
                // very important!!
                superCookieConsumer.Stopping -= stopHandler;
                @this.Stop();
            };
            if (stopParentWhenStopping)
                superCookieConsumer.Stopping += stopHandler;
            return superCookieConsumer;
        }
    }
}
