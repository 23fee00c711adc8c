/*
 * Builds one flash-page frame directly as bytes, since the page payload is binary rather than a
 * string: SWFU, a hex length, PU with the padded serial, PAGEI with page number and size, the
 * data, two ASCII X bytes, then the CRC.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Conversion;
using Obtarel.Flash;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Commands
{
	internal class SendPageCommand : IPortCommand
	{
		private readonly string _serialNo;
		private readonly Messages.FlashPageData _page;


		public SendPageCommand(string serialNo, Messages.FlashPageData page)
		{
			_serialNo = serialNo;
			_page = page;
		}

		public byte[] GetBytes(IPort port)
		{
            // SWFU0023PU12345678PAGEIffccssss..1234
			var res = new List<byte>();
		    // The templates only supply counts: 31 header characters, plus the page bytes, plus 4
		    // for XX and the CRC; a 256-byte page gives 291, sent as 0123.
		    int length = "SWFUxxxxPUaaaaaaaaPAGEIppppssss".Length + _page.Data.Length + "DcCc".Length;

			res.AddRange("SWFU".ToAsciiArray());
			res.AddRange("{0:X4}".FormatWith(length).ToAsciiArray());
		    res.AddRange("PU{0}".FormatWith(_serialNo.PadLeft(8, '0')).ToAsciiArray());
			res.AddRange("PAGEI{0:X4}{1:X4}".FormatWith(_page.PageNo, _page.PageSize).ToAsciiArray());
			res.AddRange(_page.Data);
			res.AddRange("XX".ToAsciiArray());
			// The CRC covers every byte before it, XX included, and is appended low byte first.
			var crc = CrcCCITT.Calculate(res.AsIndexable());
			res.AddRange(Endian.Little.GetBytes(crc));

			return res.ToArray();
		}

		[NotNull]
		public IEnumerable<IPortCommandOption> Options { get { yield break; } }
	}
}
