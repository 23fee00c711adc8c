/*
 * Turns an SDINFO reply of hex-encoded ASCII fields into an SdCardStatus that includes card
 * capacity and marks hardware as present.
 */
namespace Obtarel.Pmu.Concentrator.SdCard.Parsers
{
	using Obtarel.Collections;
	using Obtarel.Parsing;
	using Obtarel.Pmu.Concentrator.SdCard.Messages;
	using Obtarel.Pmu.Entities;

	internal class SdInfoParserWithCardCapacity : AsciiCookieParserBase<ISdCardStatus>
	{
		public SdInfoParserWithCardCapacity() : base(ParserOptions.Default.Endian) { }

		/// <summary>
		/// 28 bytes: the 6-character cookie, then 2 + 8 + 8 + 4 hex characters of fields.
		/// </summary>
		public override int Length
		{
			get
			{
				return 28;
			}
		}

		public override string Cookie
		{
			get
			{
				return "SDINFO";
			}
		}

		public override IParserResult<ISdCardStatus> ParseActualData( IIndexable<byte> source )
		{
			// Offsets follow on: status at 6, oldest frame at 8, capacity at 16, error count at
			// 24, ending at 28.
			var storageStatus = source.ToHexByte( 6 );
			var oldestFrame = source.ToHexUInt32( 8 );
			var cardCapacity = source.ToHexUInt32( 16 );
			var numberOfErrors = source.ToHexUInt16( 24 );

			var message = new SdCardStatus
			{
				StorageStatus = (StorageStatus)storageStatus,
				OldestReportedCardFrame = oldestFrame,
				CardCapacity = cardCapacity,
				TotalNumberOfErrors = numberOfErrors,
				SdHardwareExists = true,
				LastError = ""
			};

			// Length is read virtually, so a subclass with a longer Length reports its own size
			// here.
			return new ParserResult<ISdCardStatus>(ParserResultType.Success, message, Length);
		}
	}
}
