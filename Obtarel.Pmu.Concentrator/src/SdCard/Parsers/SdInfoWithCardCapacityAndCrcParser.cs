/*
 * Same fields as the capacity parser, but four bytes longer and ending with an ASCII CRC.
 */
namespace Obtarel.Pmu.Concentrator.SdCard.Parsers
{
	internal class SdInfoWithCardCapacityAndCrcParser : SdInfoParserWithCardCapacity
	{
		public override int Length
		{
			get
			{
				return base.Length + 4;
			}
		}

		public override bool EndsWithAsciiCrc
		{
			get { return true; }
		}
	}
}
