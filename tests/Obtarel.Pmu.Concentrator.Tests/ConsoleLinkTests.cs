/*
 * Sends a HELLO? user command from a console-side MessageClient through the running service to a
 * PMU process. It then checks that the PMU reports answering it on its output, that the command
 * comes back to the console, and that a live RealTimeState lists the PMU.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Xunit;

namespace Obtarel.Pmu.Concentrator.Tests
{
    [Collection("Service")]
    public class ConsoleLinkTests
    {
        private const int PmuId = 78;
        private readonly ServiceFixture _fixture;

        public ConsoleLinkTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ConsoleCommandReachesThePmuAndStatusComesBack()
        {
            // Incremented from the process output callback, so it is updated with Interlocked
            // while the test thread reads it.
            var hellosAnswered = 0;
            var device = _fixture.StartDevice(PmuId, output: line =>
            {
                if (line.Contains("HELLO? answered"))
                    Interlocked.Increment(ref hellosAnswered);
            });

            // Both queues collect what the client's dispatcher hands over, so the waits below can
            // search everything received so far.
            var answers = new ConcurrentQueue<UserCommandDTO>();
            var states = new ConcurrentQueue<RealTimeState>();
            var client = new MessageClient("127.0.0.1", _fixture.ConsolePort);
            client.Dispatcher
                .AddConsumer(DelegateConsumer.From<UserCommandDTO>(answers.Enqueue))
                .AddConsumer(DelegateConsumer.From<RealTimeState>(states.Enqueue));
            try
            {
                client.Start();
                // Both the console link and the PMU's pipeline must exist before the command is
                // sent.
                Assert.True(ServiceFixture.WaitFor(() => client.IsConnected && _fixture.Service.Pdc.GetPipeline(PmuId) != null), "no link or no pipeline");
                Thread.Sleep(3000); // the service drops a HELLO? sent within 2 s of the last one
                // Baseline taken after the pause, so only a HELLO? answered for this command can
                // raise the count past it.
                var before = hellosAnswered;

                client.Dispatcher.Dispatch(new UserCommandDTO(PmuId, new RequestHelloUserCommand()));

                Assert.True(ServiceFixture.WaitFor(() => hellosAnswered > before), "the PMU got no HELLO?");
                Assert.True(ServiceFixture.WaitFor(() => answers.Any(a => a.PmuId == PmuId && a.Command is RequestHelloUserCommand)), "no answer");
                Assert.True(ServiceFixture.WaitFor(() => states.Any(s => s.Statuses.Any(d => d.DeviceId == PmuId))), "no live status of the PMU");
            }
            finally
            {
                client.Dispose();
                device.Kill();
            }
        }
    }
}
