/*
 * Inter-process message (code 8) asking for the block map of the device given by DeviceId.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc(8)]
    public class BlockMapRequestDTO : IInterProcMessage
    {
        /// <summary>
        /// The parameterless constructor lets the serializer create an instance before it fills
        /// DeviceId.
        /// </summary>
        public BlockMapRequestDTO() { }

        public BlockMapRequestDTO(int id)
        {
            DeviceId = id;
        }

        [ProtoMember(1)]
        public int DeviceId { get; set; }
    }
}
