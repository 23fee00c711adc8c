/*
 * Carries a payload together with the serial of the unit it came from. PrinterMsg<T> exposes Data
 * typed, and through the explicit IPrinterMsg.Data as object. It implements only the non-generic
 * interface, and ToString formats the data with ToStringSafe.
 */
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;

// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload.Messages
{
	public interface IPrinterMsg
	{
		string SerialNo { get; }

		object Data { get; }
	}

	public interface IPrinterMsg<T> : IPrinterMsg
	{
		new T Data { get; }
	}

	public class PrinterMsg<T> : IPrinterMsg
	{
		private readonly string _serial;
		private readonly T _data;

		public string SerialNo
		{
			get { return _serial; }
		}

		public T Data
		{
			get { return _data; }
		}

		object IPrinterMsg.Data
		{
			get { return _data; }
		}

		public PrinterMsg (string serial, T data)
		{
			_serial = serial;
			_data = data;
		}

		public override string ToString()
		{
			return "[SN:{0}/DATA:{1}]".FormatWith(_serial, _data.ToStringSafe());
		}
	}
}
