/*
 * Checks what the service pushes to a console MessageClient for PMU 90: full and light live
 * statuses, a packet map answering a BlockMapRequestDTO, and the offline status after the PMU
 * process is killed. A separate test checks that a test SMS sent from the console ends up in the
 * SMS provider's log file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Threading;
using Xunit;

namespace Obtarel.Pmu.Concentrator.Tests
{
    [Collection("Service")]
    public class ConsoleStatusTests
    {
        private readonly ServiceFixture _fixture;

        public ConsoleStatusTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void LiveStatusAndPacketMapOfAPmuReachTheConsole()
        {
            const int pmuId = 90;
            var device = _fixture.StartDevice(pmuId);
            var states = new ConcurrentQueue<RealTimeState>();
            var lights = new ConcurrentQueue<RealTimeStateLight>();
            var maps = new ConcurrentQueue<BlockMapResponseDTO>();
            var client = new MessageClient("127.0.0.1", _fixture.ConsolePort);
            client.Dispatcher
                .AddConsumer(DelegateConsumer.From<RealTimeState>(states.Enqueue))
                .AddConsumer(DelegateConsumer.From<RealTimeStateLight>(lights.Enqueue))
                .AddConsumer(DelegateConsumer.From<BlockMapResponseDTO>(maps.Enqueue));
            try
            {
                client.Start();
                // A status counts only once the PMU is connected and has a last packet.
                Assert.True(ServiceFixture.WaitFor(() => states.SelectMany(s => s.Statuses).Any(d => d.DeviceId == pmuId && d.IsConnected() && d.LastPacket != null)),
                    "no live status of the online PMU with its last packet");
                Assert.True(ServiceFixture.WaitFor(() => lights.SelectMany(s => s.Statuses).Any(d => d.DeviceId == pmuId && d.TimeOfLastNewPacket > 0)), "no light status");

                client.Dispatcher.Dispatch(new BlockMapRequestDTO(pmuId));
                // The map must be non-empty, and TotalEnd must not come before TotalStart.
                Assert.True(ServiceFixture.WaitFor(() => maps.Any(m => m.DeviceId == pmuId && m.Map.Count > 0 && m.TotalEnd >= m.TotalStart)), "no packet map");

                // Killed inside the try so the offline state can be checked. Only the most recent
                // RealTimeState is looked at, since older ones still show the PMU connected.
                device.Kill();
                Assert.True(ServiceFixture.WaitFor(() => states.Last().Statuses.Any(d => d.DeviceId == pmuId && !d.IsConnected())), "the PMU is not shown offline");
            }
            finally
            {
                client.Dispose();
                // The PMU may already be gone after the kill above, so it is killed here only if
                // still running.
                if (!device.HasExited)
                    device.Kill();
            }
        }

        [Fact]
        public void TestSmsFromTheConsoleReachesTheSmsProvider()
        {
            var log = Path.Combine(_fixture.Folder, "sms.log");
            // Points the SMS log at a file in the fixture's folder before the command is sent.
            Environment.SetEnvironmentVariable("OBTAREL_SMS_LOG", log);
            var client = new MessageClient("127.0.0.1", _fixture.ConsolePort);
            try
            {
                client.Start();
                Assert.True(ServiceFixture.WaitFor(() => client.IsConnected), "no link");

                client.Dispatcher.Dispatch(new SendTestSmsDTO("0911234567", "console test"));

                // The log line holds the number in international form and the text, separated by a
                // tab. The File.Exists guard covers the time before the first write.
                Assert.True(ServiceFixture.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("+385911234567\tconsole test")), "no SMS sent");
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
