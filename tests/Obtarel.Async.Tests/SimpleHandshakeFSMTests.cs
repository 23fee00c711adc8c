/*
 * Drives SimpleHandshakeFSM through AsyncCommunicator against the mock port, where a handler on
 * the port's transmit event plays the device. That handler counts each command written and, from a
 * chosen command on, queues "OK" as received data. The three tests cover an answer on the first
 * try, one retry after an unanswered command, and a timeout once the first command and every retry
 * went unanswered.
 */
using System;
using System.Text;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Parsing;
using Xunit;
using MockPort = Obtarel.Connections.Ports.Mock.Port;

namespace Obtarel.Async.Tests
{
    public class SimpleHandshakeFSMTests
    {
        private class OkParser : IParser<string>
        {
            public IParserResult<string> Parse(IIndexable<byte> source)
            {
                // Fewer than two bytes asks for more data; two or more either yield "OK",
                // consuming both bytes, or are rejected as unsupported.
                if (source.Length < 2) return ParserResult<string>.NotEnoughData;
                return source[0] == 'O' && source[1] == 'K' ? ParserResult<string>.Success("OK", 2) : ParserResult<string>.UnsupportedData;
            }
        }

        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so this count starts at
        /// zero in every test.
        /// </summary>
        private int _commandsSent;

        // The mock device answers "OK" from the given command on (1 = the first).
        private ProcedureResult<string> Handshake(int timeoutMs, int retries, int answerFromCommand)
        {
            var port = MockPort.Instance;
            EventHandler<DataEventArgs> device = (s, e) =>
            {
                if (++_commandsSent >= answerFromCommand) port.EnqueueRxData(Encoding.ASCII.GetBytes("OK"));
            };
            port.TxDataReceived += device;
            port.Open();
            try
            {
                using (var notifyPort = PortNotifier.CreateNotifierFor(port, 10))
                using (var fsm = new SimpleHandshakeFSM<string, IPortCommand>(timeoutMs, retries, () => new RawCommand(new[] { (byte) '?' })))
                using (var communicator = new AsyncCommunicator<string>(notifyPort, fsm))
                {
                    // The FSM both produces the '?' commands and consumes the parsed "OK", so it
                    // is registered on both sides of the controller.
                    communicator.CommController.AddCommandProducer(fsm);
                    communicator.CommController.AddMessageParser(new OkParser());
                    communicator.CommController.AddMessageConsumer(fsm);
                    return communicator.GetResultAsync(state => { }).Result;
                }
            }
            finally
            {
                // Unhooking, closing and clearing the shared mock port keeps one test's handler
                // and queued data out of the next test.
                port.TxDataReceived -= device;
                port.Close();
                port.ClearBuffers();
            }
        }

        [Fact]
        public void Handshake_DeviceAnswers_Completes()
        {
            var result = Handshake(2000, 3, 1);
            Assert.Equal(PRType.Success, result.Type);
            Assert.Equal("OK", result.Value);
            Assert.Equal(1, _commandsSent);
        }

        [Fact]
        public void Handshake_FirstCommandUnanswered_RetriesAndCompletes()
        {
            var result = Handshake(1500, 3, 2);
            Assert.Equal(PRType.Success, result.Type);
            Assert.Equal(2, _commandsSent);
        }

        [Fact]
        public void Handshake_DeviceSilent_TimesOutAfterAllRetries()
        {
            // With two retries the silent device receives three commands: the first one and two
            // repeats.
            var result = Handshake(100, 2, int.MaxValue);
            Assert.Equal(PRType.Timeout, result.Type);
            Assert.Equal(3, _commandsSent);
        }
    }
}
