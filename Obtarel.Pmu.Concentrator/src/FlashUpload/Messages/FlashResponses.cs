namespace Obtarel.Pmu.Concentrator.FlashUpload.Messages
{
    /// <summary>
    /// A flash upload answer that carries nothing but its type.
    /// </summary>
    public class FlashSimpleResponse : IFlashUploadResponse
    {
        public FlashSimpleResponse(FlashResponseType type)
        {
            Type = type;
        }

        public FlashResponseType Type { get; }

        public override string ToString() => "Flash response: " + Type;
    }

    /// <summary>
    /// The device confirmed one page.
    /// </summary>
    internal class FlashPageSuccessResponse : FlashSimpleResponse
    {
        public FlashPageSuccessResponse(FlashPageInfo page) : base(FlashResponseType.PageReceiveSuccess)
        {
            Page = page;
        }

        public FlashPageInfo Page { get; }
    }

    /// <summary>
    /// The result of the final CRC check with the checksums the device computed.
    /// </summary>
    public class FlashFinalCrcResponse : FlashSimpleResponse
    {
        public FlashFinalCrcResponse(FlashResponseType type, ushort crcInt, ushort crcExt) : base(type)
        {
            CrcInt = crcInt;
            CrcExt = crcExt;
        }

        public ushort CrcInt { get; }
        public ushort CrcExt { get; }
    }

    /// <summary>
    /// A firmware error: the device's reason code and the five header words it sent with it.
    /// </summary>
    public class FlashErrorResponse : FlashSimpleResponse
    {
        public FlashErrorResponse(FlashResponseType type, byte reason, ushort[] header) : base(type)
        {
            Reason = reason;
            Header = header;
        }

        public byte Reason { get; }
        public ushort[] Header { get; }

        public override string ToString() => base.ToString() + " (reason 0x" + Reason.ToString("X2") + ")";
    }
}
