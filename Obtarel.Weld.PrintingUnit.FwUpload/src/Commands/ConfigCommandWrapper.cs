/*
 * Frames configuration requests under the SWCF cookie with no PU or serial prefix. Data is the
 * subclass message as it is, and the base class adds the hex length and the CRC.
 */
using JetBrains.Annotations;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Conversion;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Commands
{
	public abstract class ConfigCommandWrapper : AsciiCookieBinaryCrcCommand
	{
		public override string Cookie
		{
			get { return "SWCF"; }
		}

		public override string Data
		{
			get { return GetActualMessage(); }
		}

		protected ConfigCommandWrapper()
			: base(LengthIncludes.All)
		{
		}

        protected abstract string GetActualMessage();
    }
}
