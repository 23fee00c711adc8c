/*
 * Event data for a completed load; it carries no values.
 */
using System;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
	public class SuccessEventArgs : EventArgs
	{
		public SuccessEventArgs()
		{
		}
	}
}
