namespace Obtarel.Pmu.Concentrator.PacketTracking.Commands
{
    using Obtarel.Collections;
    using Obtarel.Conversion;
    using Obtarel.Pmu.Concentrator.PacketTracking.Syntax;
    using Obtarel.Pmu.Messages;
    using Obtarel.Pmu.Entities;

    /// <summary>
    /// Represents a request for a range of missing packets to be sent by the PMU (a.k.a. Flash request).
    /// If either fps is 0, PRINs packets will be streamed as well. 
    /// </summary>
    /// <seealso cref="MissingItemsRequest" />
    public class MissingItemsRequestCommand : MissingItemsRequest
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="MissingItemsRequestCommand"/> class.
        /// </summary>
        public MissingItemsRequestCommand(Fps currentRate, Fps missingItemsRate, Range<uint> range) : base(currentRate, missingItemsRate, range)
		{
            // The base constructor receives the range before this null check runs.
            ObjectHelper.ThrowIfNull(range, nameof(range));
		}

        /// <summary>
        /// Gets the bytes tied to this object.
        /// </summary>
        public override byte[] Bytes => StandardSyntax.GetReceiveMissingItemsCommand(this);
	}

}
