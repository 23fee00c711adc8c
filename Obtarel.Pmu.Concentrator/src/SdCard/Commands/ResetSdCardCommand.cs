/*
 * Supplies the ASCII text SDINF? as the command sent to the device.
 */
namespace Obtarel.Pmu.Concentrator.SdCard.Commands
	{
		using Obtarel.Connections.Commands;

		public class ResetSdCardCommand : AsciiCommand
		{
			protected override string GetCommandTextImpl()
			{
				return "SDINF?";
			}
		}
	}
