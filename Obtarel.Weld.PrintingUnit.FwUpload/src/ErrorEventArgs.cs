/*
 * Immutable event data for a failed load, holding a short message and separate details, both fixed
 * by the constructor.
 */
using System;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
	public class ErrorEventArgs : EventArgs
	{
		readonly String _message;
		readonly String _details;

		public String Message
		{
			get { return _message; }
		}

		public String Details
		{
			get { return _details; }
		}

		public ErrorEventArgs(String message, String details)
		{
			_message = message;
			_details = details;
		}
	}
}
