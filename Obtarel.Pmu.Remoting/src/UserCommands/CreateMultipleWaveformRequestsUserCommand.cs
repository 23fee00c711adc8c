using ProtoBuf;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    /// <summary>
    /// used by the web client to ask the server to create multiple waveform request copies for different devices, as part of a larger group event request.
    /// </summary>
    [ProtoContract]
    [ProtoInterProc(InterProcMsgId.CreateMultipleWaveformRequests)]
    public class CreateMultipleWaveformRequestsUserCommand : IUserCommand
    {
        [ProtoMember(3)]
        public int[] Devices { get; set; }
        [ProtoMember(1)]
        public long StartTime { get; set; }
        [ProtoMember(2)]
        public int DurationInSeconds { get; set; }

        public CreateMultipleWaveformRequestsUserCommand()
        {
        }

        public CreateMultipleWaveformRequestsUserCommand(int[] devs, long startTime, int durationInSeconds)
        {
            Devices = devs;
            StartTime = startTime;
            DurationInSeconds = durationInSeconds;
        }
    }
}
