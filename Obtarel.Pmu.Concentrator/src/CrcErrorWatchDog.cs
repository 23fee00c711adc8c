/*
 * Watches parser results for CRC failures and asks the dispatcher to disconnect when they outweigh
 * good frames. Each invalid CRC adds 2 to a weight, and each successful parse takes 1 away, never
 * below zero. The check runs only when a parser event arrives. Once more than 20 seconds have
 * passed since the last reset, a weight above 10 sends a disconnect request, and the weight and
 * timer start over. Stop must be called to unhook the handlers from the parser.
 */
using Obtarel.Connections;
using Obtarel.Connections.Commands;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Commands;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Timers;
using System;

namespace Obtarel.Pmu.Concentrator
{
	internal class CrcErrorWatchdog : IStoppable
	{
		private readonly PmuLog Log;
		private readonly ICompositeParserConsumer _parser;
		private readonly ICommandDispatcher _cmdDispatcher;

		private ElapsedTimer _lastResetTime = ElapsedTimer.Create(true);
		private volatile int _crcErrorWeight = 0;

		public CrcErrorWatchdog(int pmuId, ICompositeParserConsumer parser, ICommandDispatcher cmdDispatcher)
		{
			_parser = parser;
			_cmdDispatcher = cmdDispatcher;

			Log = new PmuLog(pmuId, "CrcErrorWatchdog");

			AttachHandlers();
		}

		private void AttachHandlers()
		{
			_parser.SuccessfullyParsed += Parser_SuccessfullyParsed;
			_parser.SingleParserResult += Parser_SingleParserResult;
		}

		private void DetachHandlers()
		{
			_parser.SuccessfullyParsed -= Parser_SuccessfullyParsed;
			_parser.SingleParserResult -= Parser_SingleParserResult;
		}

		private void Parser_SingleParserResult(Collections.IIndexable<byte> buffer, IParserConsumer singleParser, IParserResult result)
		{
			if (result.Type != ParserResultType.InvalidCrc)
				return;

			// The weight no longer grows once it is at least 1000. For example, 6 CRC errors and
			// then 1 good frame give 12 - 1 = 11, which is enough to trigger.
			if (_crcErrorWeight < 1000)
				_crcErrorWeight += 2;

			CheckIfTooManyErrors();
		}

		private void Parser_SuccessfullyParsed(Collections.IIndexable<byte> buffer, IParserConsumer singleParser, IParserResult result)
		{
			if (_crcErrorWeight > 0)
				_crcErrorWeight--;

			CheckIfTooManyErrors();
		}

		private void CheckIfTooManyErrors()
		{
			// Windows are checked lazily, so a window ends only at the first parser event after 20
			// seconds.
			if (_lastResetTime.SecondsElapsed64 > 20)
			{
				if (_crcErrorWeight > 10)
				{
					Log.Warn("Too many CRC errors, sending notification");
					_cmdDispatcher.SendRequest(new DisconnectRequestCommand(DisconnectRequestReason.TooManyCrcErrors));
				}

				// The reset happens whether or not a request was sent, so each window is judged on
				// its own.
				_crcErrorWeight = 0;
				_lastResetTime.Reset();
			}

		}

		public void Stop()
		{
			DetachHandlers();
		}
	}
}
