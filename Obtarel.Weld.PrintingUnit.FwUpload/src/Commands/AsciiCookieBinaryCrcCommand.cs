using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Conversion;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Commands
{
	/// <summary>
	/// 	Describes super wrapped binary message with ascii header, CRC check over it, and with additional 16-bit integer end.
	/// 	Count of chars in cookie + 4 of length + data length  + additional number of bytes (2 for 16 bit crc in this case)
	/// </summary>
	public abstract class AsciiCookieBinaryCrcCommand : IPortCommand
	{
		[Flags]
		public enum LengthIncludes
		{
			Data = 0,
			Cookie = 1,
			Length = 2,
			Crc = 4,
			All = Data | Cookie | Length | Crc
		}

		private readonly LengthIncludes _lengthIncludes;

		public AsciiCookieBinaryCrcCommand (LengthIncludes lengthIncludes = LengthIncludes.All)
		{
			_lengthIncludes = lengthIncludes;
		}

		protected virtual string GetHeader (string cookie, string data)
		{
			int length = data.Length;
			if ((_lengthIncludes & LengthIncludes.Crc) > 0)
				length += 2;

			if ((_lengthIncludes & LengthIncludes.Length) > 0)
				length += 4;

			if ((_lengthIncludes & LengthIncludes.Cookie) > 0)
				length += cookie.Length;

			return "{0}{1:X4}".FormatWith (cookie, length);
		}

		public byte[] GetBytes (IPort port)
		{
			var res = new List<byte>();
			res.AddRange(GetHeader(Cookie, Data).ToAsciiArray());
			res.AddRange(Data.ToAsciiArray());

			ushort crc = CrcCCITT.Calculate(res.AsIndexable());
			res.AddRange(Endian.Little.GetBytes(crc));
			return res.ToArray();
		}

		[NotNull]
		public abstract string Cookie { get; }

		[NotNull]
		public abstract string Data { get; }

		[NotNull]
		public virtual IEnumerable<IPortCommandOption> Options
		{
			get { yield break; }
		}
	}
}
