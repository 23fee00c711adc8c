/*
 * Builds a keep-alive ping command whose text is a fixed string with no counter.
 */
using Obtarel.Connections.Commands;
using Obtarel.Core;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Concentrator.Watchdog.Commands
{
	class PingCommand : AsciiCommand
	{		
		protected override string GetCommandTextImpl()
		{
			return "OBTAREL!!";
		}				
	}	
}
