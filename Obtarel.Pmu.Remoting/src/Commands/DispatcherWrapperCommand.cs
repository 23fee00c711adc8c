using System.Collections.Generic;
using System.Threading;
using log4net;
using Obtarel.Checksums;
using Obtarel.Conversion;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;


namespace Obtarel.Pmu.Remoting.Commands
{
	class DispatcherWrapperCommand : IPortCommand
	{
		private static readonly ILog Log = LogManager.GetLogger( typeof ( DispatcherWrapperCommand ) );
		public static readonly string Cookie = "WM01";
		public static readonly byte[] CookieData = Cookie.ToAsciiArray();
		private readonly byte[] _data;
		private static int _counter;
		private static readonly Endian Endian = Endian.Little;


		public DispatcherWrapperCommand ( byte[] innerData )
		{
			if ( innerData.Length > UInt24.MaxValue )
			{
				throw new System.InvalidOperationException( "Invalid message length ({0:#,##0})".FormatWith( innerData.Length ) );
			}

			_data = new byte[10 + innerData.Length + 2];

			int p = 0;
			for ( int k = 0; k < 4; k++ )
			{
				_data[p++] = CookieData[k];
			}

			_data[p++] = unchecked((byte) Interlocked.Increment( ref _counter ));
			var u = new UInt24( (uint) (innerData.Length & 0xFFFFFF) );
			Endian.CopyBytes( u, _data, p );
			p += 3;

			// CrcCCITT CRC value for the CookieData, the counter and the ContentLength (bytes 0 through 7 of the wrapped message)
			Endian.CopyBytes( CrcCCITT.Calculate( _data, 0, p ), _data, p );
			p += 2;

			for ( int k = 0; k < innerData.Length; k++ )
			{
				_data[p++] = innerData[k];
			}

			// CrcCCITT CRC value over the whole wrapped message, from its first byte to the end of the inner data
			Endian.CopyBytes( CrcCCITT.Calculate( _data, 0, p ), _data, p );
		}

		public byte[] GetBytes ( IPort port )
		{
			return _data;
		}

		public IEnumerable<IPortCommandOption> Options
		{
			get { yield break; }
		}
	}
}
