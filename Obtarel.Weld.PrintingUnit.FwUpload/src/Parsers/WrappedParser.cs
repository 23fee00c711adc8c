/*
 * Parses a reply in two stages: an outer parser such as ParserWrapper removes the frame and gives
 * the serial and payload, then an inner parser decodes the payload into T. An optional expected
 * serial rejects replies from other units, and null accepts any.
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Parsers
{
	/// <summary>
	/// 	Parser used to recognize "printer" command set adapter.
	/// 	SWFC0023PU12345678YLD?1806RRERP
	/// </summary>
	public class WrappedParser<T> : IParser<PrinterMsg<T>>
	{
		private readonly string _serialNo;
		private readonly IParser<PrinterMsg<IIndexable<byte>>> _outerParser;
		private readonly IParser<T> _innerParser;

		public WrappedParser (IParser<PrinterMsg<IIndexable<byte>>> outerParser, IParser<T> innerParser)
			: this (null, outerParser, innerParser)
		{
		}

		public WrappedParser (string serialNo, IParser<PrinterMsg<IIndexable<byte>>> outerParser, IParser<T> innerParser)
		{
			_serialNo = serialNo;
			_innerParser = innerParser;
			_outerParser = outerParser;
		}

		public IParserResult<PrinterMsg<T>> Parse (IIndexable<byte> source)
		{
			// Expected data
			var res = _outerParser.Parse (source);
			// Outer failures pass through with their own next offset, so the caller advances as
			// the outer parser decided.
			if (res.Type != ParserResultType.Success)
				return new ParserResult<PrinterMsg<T>> (res.Type, null, res.Message, res.NextOffset, res.Exception);

			string sn = res.Value.SerialNo;
			// A serial mismatch is unsupported data with next offset 1.
			if (_serialNo != null && sn != _serialNo)
				return new ParserResult<PrinterMsg<T>> (ParserResultType.UnsupportedData, null, "Expected SN {0}, but got {1}".FormatWith (_serialNo, sn), 1, null);

			IIndexable<byte> data = res.Value.Data;
			var innerResult = _innerParser.Parse (data);
			var value = new PrinterMsg<T> (sn, innerResult.Value);
			var type = innerResult.Type;
			// The payload is already bounded by a complete frame, so more bytes cannot help; an
			// inner need for more data becomes unsupported data.
			if (type == ParserResultType.NotEnoughData)
				type = ParserResultType.UnsupportedData;

			// The offset is always the outer one, so the whole frame is consumed, and a value is
			// built even when the inner parse failed.
			return new ParserResult<PrinterMsg<T>> (type, value, innerResult.Message, res.NextOffset, innerResult.Exception);
		}
	}
}
