using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.C37_118.Serializers;
using Obtarel.Pmu.Concentrator.PmuState;

namespace Obtarel.Pmu.Concentrator.C37_118.Commands
{
    /// <summary>
    /// C37.118 specific command
    /// </summary>
    public class C37118Command : IPortCommand
    {
        private readonly IC37118ConfigProvider _configProvider;
        private readonly CommandType _type;
        private readonly ushort? _customCmdType;
        private readonly IIndexable<byte> _extendedData;
        private readonly Timestamp _timestamp;
        private readonly ushort _pdcId;

        public CommandType Type => _type;

        /// <summary>
        /// initializes a new instance of the <see cref="C37118Command" /> class.
        /// Command timestamp is generated at creation time as closely as possible to when sub-classes requests the command be serialized to bytes. It is understood the actual
        /// time between timestamp creation and packet send will vary slightly as this is implicitly executed in a port send queue processor
        /// </summary>
        /// <param name="configProvider"></param>
        /// <param name="pdcId"></param>
        /// <param name="type"></param>
        /// <param name="timestamp">when PDC can not guarantee an absolute time reference, all command messages sent to PMUs will include a FRACSEC timestamp that denotes the time at which the message was generated and a TIME_QUALITY indication to indicate the leap second status and maximum estimated clock accuracy.</param>
        /// <param name="data"></param>
        /// <param name="customCmdType"></param>
        public C37118Command(IC37118ConfigProvider configProvider, int pdcId, CommandType type, Timestamp? timestamp = null, IIndexable<byte> data = null, ushort? customCmdType = null)
        {
            // A null timestamp becomes the time of construction, not of sending.
            if (!timestamp.HasValue)
            {
                timestamp = Timestamp.UtcNow;
            }

            // The cast keeps only the low 16 bits; 70000 becomes 4464.
            _pdcId = (ushort)pdcId;
            _configProvider = configProvider;
            _type = type;
            _customCmdType = customCmdType;
            _timestamp = timestamp.Value;
            _extendedData = data;
        }

        /// <summary>
        /// The frame is built and serialized on each call with the current config frame, but always
        /// with the construction timestamp.
        /// </summary>
        public byte[] GetBytes(IPort port)
        {
            var frame = new CommandFrame(
                _pdcId, 
                _timestamp,
                _type,
                _extendedData,
                _customCmdType);

            var serializer = new FrameSerializer<CommandFrame>(new CommandFrameSerializer());
            
            var bytes = serializer.Serialize(frame, _configProvider.ConfigFrame);
            return bytes.ToArray();
        }

        /// <summary>
        /// returns empty, as we have no options
        /// </summary>
        public IEnumerable<IPortCommandOption> Options
        {
            get
            {
                // Yields nothing, so the sequence is always empty.
                yield break;
            }
        }

        public override string ToString()
        {
            return "C37118Command(" + this._type + ")";
        }
    }
}
