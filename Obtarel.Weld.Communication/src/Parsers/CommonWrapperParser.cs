/*
 * Configures WrapperParser with the message cookie taken from Config.
 */
using Obtarel.Weld.Communication;

namespace Obtarel.Weld.Communication.Parsers
{
	public class CommonWrapperParser : WrapperParser
	{
		public CommonWrapperParser() : base(Config.MessageCookie)
		{
		}
	}
}
